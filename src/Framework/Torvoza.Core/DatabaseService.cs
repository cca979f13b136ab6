/*
 * Creates database access objects from the Torvoza connection string and copies DataTables into
 * newly created SQL tables. Table names are a TMP_ prefix plus a GUID. DataTableToSqlTmpTable
 * builds a column list and a positional INSERT from the DataTable's column types, then inserts row
 * by row on the caller's connection. GetSqlType and GetDbType map the same .NET types and must
 * stay in step so that each parameter matches its column.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    public class DatabaseService
    {
        /// <summary>
        /// 配置文件中名为 Torvoza 的连接串所指的数据库
        /// </summary>
        public static Database NewDatabase()
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["Torvoza"];
            // Each call builds a new Database from that connection string and its provider name.
            return new Database(setting.ConnectionString, DbProviderFactories.GetFactory(setting.ProviderName));
        }

        /// <summary>
        /// 新的临时表名(实表,其它连接也可读取)
        /// </summary>
        public static string NewTempTableName()
        {
            // The N format gives 32 hex digits without hyphens, so the name consists of letters,
            // digits and one underscore.
            return "TMP_" + Guid.NewGuid().ToString("N");
        }

        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            return DataTableToSqlTmpTable(NewTempTableName(), db, conn, dt);
        }

        /// <summary>
        /// 将DataTable复制到新建的表中,返回表名
        /// </summary>
        public static string DataTableToSqlTmpTable(string tableName, Database db, DbConnection conn, DataTable dt)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder values = new StringBuilder();
            // Example: columns Goods_No (string) and Qty (int) give "[Goods_No] NVARCHAR(4000),
            // [Qty] INT" and the values list "@P0, @P1".
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                sb.AppendFormat("{0}[{1}] {2}", i == 0 ? "" : ", ", dt.Columns[i].ColumnName, GetSqlType(dt.Columns[i].DataType));
                values.AppendFormat("{0}@P{1}", i == 0 ? "" : ", ", i);
            }
            DbCommand comm = db.GetSqlStringCommand("CREATE TABLE [" + tableName + "] (" + sb.ToString() + ")");
            comm.Connection = conn;
            comm.ExecuteNonQuery();

            sb.Length = 0;
            // The INSERT lists no columns, so values bind by position in the column order just
            // created.
            sb.AppendFormat("INSERT INTO [{0}] VALUES ({1})", tableName, values.ToString());
            foreach (DataRow row in dt.Rows)
            {
                // Deleted rows are skipped because reading their values throws. An empty DataTable
                // still leaves the created table behind, with no rows.
                if (row.RowState == DataRowState.Deleted) continue;
                comm = db.GetSqlStringCommand(sb.ToString());
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    db.AddInParameter(comm, "P" + i, GetDbType(dt.Columns[i].DataType), row[i]);
                }
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
            return tableName;
        }

        private static string GetSqlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return "BIT";
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32: return "INT";
                case TypeCode.Int64: return "BIGINT";
                case TypeCode.Decimal: return "DECIMAL(18,4)";
                case TypeCode.Single:
                case TypeCode.Double: return "FLOAT";
                case TypeCode.DateTime: return "DATETIME";
            }
            // Byte and Int16 widen to INT, and decimals are stored as DECIMAL(18,4), so extra
            // decimal places are rounded. Guid maps to UNIQUEIDENTIFIER; strings and any other
            // unlisted types fall to NVARCHAR(4000).
            return type == typeof(Guid) ? "UNIQUEIDENTIFIER" : "NVARCHAR(4000)";
        }

        private static DbType GetDbType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return DbType.Boolean;
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32: return DbType.Int32;
                case TypeCode.Int64: return DbType.Int64;
                case TypeCode.Decimal: return DbType.Decimal;
                case TypeCode.Single:
                case TypeCode.Double: return DbType.Double;
                case TypeCode.DateTime: return DbType.DateTime;
            }
            // Uses the same cases as GetSqlType; strings and other unlisted types are sent as
            // DbType.String.
            return type == typeof(Guid) ? DbType.Guid : DbType.String;
        }
    }
}
