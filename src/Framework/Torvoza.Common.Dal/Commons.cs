/*
 * Small shared SQL helpers. They build the goods-field fragment a user configured for a module,
 * read the quantity column type from system options, format the end of a day for datetime
 * comparisons, and restamp PostedDate on a bill. Only the restamp takes a connection and
 * transaction from the caller; the two lookups create their own database access.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    public class Commons
    {
        /// <summary>
        /// 用户在模块中设定的商品附加字段(", g.字段1, g.字段2"),未设定时为""
        /// </summary>
        public static string GetGoodsSchemeField(string userNo, string moduleID, string tableAlias)
        {
            // A null or empty alias falls back to g. Example: alias g with stored fields Price and
            // Season in that display order yields ", g.[Price], g.[Season]". With no rows the
            // result is "", so callers can append it to a SELECT list in every case.
            if (string.IsNullOrEmpty(tableAlias)) tableAlias = "g";
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand("SELECT FieldName FROM GoodsSchemeField WHERE UserNo = @UserNo AND ModuleID = @ModuleID ORDER BY DisplayIndex");
            db.AddInParameter(comm, "UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(comm, "ModuleID", DbType.AnsiString, moduleID);
            StringBuilder sb = new StringBuilder();
            foreach (DataRow row in db.ExecuteDataSet(comm).Tables[0].Rows)
            {
                sb.AppendFormat(", {0}.[{1}]", tableAlias, ConvertService.ConvertToString(row["FieldName"]).Trim());
            }
            return sb.ToString();
        }

        /// <summary>
        /// 数量字段的SQL类型(系统选项 QuantityFieldType,未设时为 INT)
        /// </summary>
        public static string GetQuantityFieldType()
        {
            // An unset option comes back from OptionsSetNet as "", which selects INT. Otherwise
            // the stored text is used as the SQL type exactly as written.
            string fieldType = OptionsSetNet.GetOptionDataByName("QuantityFieldType");
            return string.IsNullOrEmpty(fieldType) ? "INT" : fieldType;
        }

        /// <summary>
        /// 日期当天的最后时刻(SQL Server datetime 精度)
        /// </summary>
        public static string AppendDateMaxMillisecond(object value)
        {
            // SQL Server datetime stores time in steps of about 3.33 ms, so .997 is the last value
            // of a day; .999 would round up to the next midnight. An unparseable value falls back
            // to DateTime.MinValue's day.
            return ConvertService.ConvertToDateTime(value).ToString("yyyy-MM-dd") + " 23:59:59.997";
        }

        /// <summary>
        /// 审核日期写为带时间的当前时刻
        /// </summary>
        public static void UpdatePostDateByFullTimeFormat(Database db, DbConnection conn, DbTransaction trans, string tableName, string keyField, string keyValue)
        {
            // Table and key names are bracketed into the text, so they must be real identifiers.
            // The command joins the caller's connection and transaction, so it commits or rolls
            // back with the rest of the posting.
            DbCommand comm = db.GetSqlStringCommand("UPDATE [" + tableName + "] SET PostedDate = GETDATE() WHERE [" + keyField + "] = @KeyValue");
            db.AddInParameter(comm, "KeyValue", DbType.AnsiString, keyValue);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
        }
    }
}
