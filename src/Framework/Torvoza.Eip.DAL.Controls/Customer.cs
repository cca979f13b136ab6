/*
 * Turns multi-select report conditions into SQL tables of selected customer or goods keys that
 * queries can join against. Customer and Goods only choose the condition ID, source table and key
 * column; SelectionTable.Create does the work. It gathers every matching condition row and creates
 * a one-column table. It then fills that table with the chosen keys, or, when nothing was chosen
 * and allWhenNone is set, with every key from the source table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 报表条件中多选的渠道
    /// </summary>
    public class Customer
    {
        public static string GetCustomerTable(Database db, DbConnection conn, DataTable dtCondition, bool allWhenNone)
        {
            // Uses the kind customer, so the condition ID read is M_C_customer_ID, matched without
            // regard to case.
            return GetCustomerTable(db, conn, dtCondition, "customer", allWhenNone);
        }

        /// <summary>
        /// 条件行 M_C_{kind}_ID 选中的渠道建成表(Customer_ID),返回表名;未选时为"",allWhenNone 时为全部渠道
        /// </summary>
        public static string GetCustomerTable(Database db, DbConnection conn, DataTable dtCondition, string kind, bool allWhenNone)
        {
            return SelectionTable.Create(db, conn, dtCondition, "M_C_" + kind + "_ID", "Customer", "Customer_ID", allWhenNone);
        }
    }

    /// <summary>
    /// 报表条件中多选的商品
    /// </summary>
    public class Goods
    {
        /// <summary>
        /// 条件行 M_G_Goods_No 选中的商品建成表(Goods_No),返回表名;未选时为"",allWhenNone 时为全部商品
        /// </summary>
        public static string GetGoodsTable(Database db, DbConnection conn, DataTable dtCondition, bool allWhenNone)
        {
            return SelectionTable.Create(db, conn, dtCondition, "M_G_Goods_No", "Goods", "Goods_No", allWhenNone);
        }
    }

    internal class SelectionTable
    {
        internal static string Create(Database db, DbConnection conn, DataTable dtCondition, string conditionID, string sourceTable, string keyField, bool allWhenNone)
        {
            // Unlike DataGenerateSQL's lookup, every row with the ID counts here, so one condition
            // can carry many selections. Values are trimmed, and duplicates are kept.
            List<string> values = new List<string>();
            foreach (DataRow row in dtCondition.Rows)
            {
                if (string.Equals(ConvertService.ConvertToString(row["ID"]).Trim(), conditionID, StringComparison.OrdinalIgnoreCase))
                    values.Add(ConvertService.ConvertToString(row["DATA"]).Trim());
            }
            // Returning "" creates no table, so callers must check for "" before joining.
            if (values.Count == 0 && !allWhenNone) return string.Empty;

            string tableName = DatabaseService.NewTempTableName();
            // Keys are held as VARCHAR(50) in a real table whose name is returned.
            DbCommand comm = db.GetSqlStringCommand(string.Format("CREATE TABLE [{0}] ([{1}] VARCHAR(50))", tableName, keyField));
            comm.Connection = conn;
            comm.ExecuteNonQuery();
            // With no selections and allWhenNone set, every key in the source table is copied, and
            // the loop below then adds nothing.
            if (values.Count == 0)
            {
                comm = db.GetSqlStringCommand(string.Format("INSERT INTO [{0}] SELECT [{1}] FROM [{2}]", tableName, keyField, sourceTable));
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
            foreach (string value in values)
            {
                comm = db.GetSqlStringCommand(string.Format("INSERT INTO [{0}] VALUES (@Value)", tableName));
                db.AddInParameter(comm, "Value", DbType.AnsiString, value);
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
            return tableName;
        }
    }
}
