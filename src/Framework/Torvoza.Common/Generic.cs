/*
 * SQL helpers shared by bill code. They count size columns, number new bills, total goods rows
 * into bill rows, read single values and customer data for printing, and turn a bill's S1..Sn size
 * columns into one row per size. Helpers that take a connection or transaction run inside the
 * caller's work; the rest open their own Database. Table and field names are written into the SQL
 * text in brackets, while key values are passed as parameters. GetBillSizeVerticalTable chains two
 * temporary tables: first the bill's size rows, then GetColDataFromSize's one-row-per-size result,
 * whose name it returns.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common
{
    public class Generic
    {
        /// <summary>
        /// 尺码组中最多的尺码数(尺码字段 S1..Sn)
        /// </summary>
        public static int GetMaxSizeCount()
        {
            Database db = DatabaseService.NewDatabase();
            // Counts the sizes in each size class and takes the largest count; an empty DictSize
            // gives 0.
            DbCommand comm = db.GetSqlStringCommand("SELECT ISNULL(MAX(SizeCount),0) FROM (SELECT COUNT(1) AS SizeCount FROM DictSize GROUP BY Size_Class) A");
            return ConvertService.ConvertToInt(db.ExecuteScalar(comm));
        }

        /// <summary>
        /// 单据商品明细ID的长度(单号10位加序号)
        /// </summary>
        public static int GetBillGoodsIDWidth()
        {
            int width = ConvertService.ConvertToInt(GetOptions("BillGoodsIDWidth"));
            // An option value of 10 or less, including 0, falls back to 14. For example, an option
            // of 12 gives 12 and an option of 8 gives 14.
            return width > 10 ? width : 14;
        }

        public static bool ExistColumn(string tableName, string columnName)
        {
            Database db = DatabaseService.NewDatabase();
            // WHERE 1 = 0 returns no rows but the full column list, which is all the check needs.
            DbCommand comm = db.GetSqlStringCommand("SELECT * FROM [" + tableName + "] WHERE 1 = 0");
            return db.ExecuteDataSet(comm).Tables[0].Columns.Contains(columnName);
        }

        public static bool ExistsTable(string tableName)
        {
            Database db = DatabaseService.NewDatabase();
            // OBJECT_ID is null for a name with no object, which maps to 0 here.
            DbCommand comm = db.GetSqlStringCommand("SELECT CASE WHEN OBJECT_ID(@TableName) IS NULL THEN 0 ELSE 1 END");
            db.AddInParameter(comm, "TableName", DbType.AnsiString, tableName);
            return ConvertService.ConvertToInt(db.ExecuteScalar(comm)) == 1;
        }

        /// <summary>
        /// 引用某单据的单据数
        /// </summary>
        public static int CheckBillReferenceCount(Database db, DbConnection conn, DbTransaction trans, string tableName, string fieldName, string billID)
        {
            // Runs on the caller's connection and transaction, so it sees rows written earlier in
            // that transaction.
            DbCommand comm = db.GetSqlStringCommand("SELECT COUNT(1) FROM [" + tableName + "] WHERE [" + fieldName + "] = @BillID");
            db.AddInParameter(comm, "BillID", DbType.AnsiString, billID);
            comm.Connection = conn;
            comm.Transaction = trans;
            return ConvertService.ConvertToInt(comm.ExecuteScalar());
        }

        /// <summary>
        /// 新单号: 前缀 + 年月日(yyMMdd) + 3位流水号
        /// </summary>
        public static string GetNewBillNo(string prefix, string tableName, string fieldName, string customerID)
        {
            // The prefix is the caller's prefix followed by today's yyMMdd. Only bill numbers that
            // start with it are considered.
            string billPrefix = prefix + DateTime.Now.ToString("yyMMdd");
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand("SELECT MAX([" + fieldName + "]) FROM [" + tableName + "] WHERE [" + fieldName + "] LIKE @Prefix");
            db.AddInParameter(comm, "Prefix", DbType.AnsiString, billPrefix + "%");
            string maxBillNo = ConvertService.ConvertToString(db.ExecuteScalar(comm)).Trim();
            // The serial is whatever follows the prefix in the highest number. For example, prefix
            // "ST" with highest "ST"+yyMMdd+"007" gives 7, so the next is "008". A highest number
            // no longer than the prefix gives 0, so the next ends in "001".
            int serial = maxBillNo.Length > billPrefix.Length ? ConvertService.ConvertToInt(maxBillNo.Substring(billPrefix.Length)) : 0;
            // "000" pads to at least three digits, so serial 1000 gives four digits.
            return billPrefix + (serial + 1).ToString("000");
        }

        /// <summary>
        /// 按单据商品表合计数量,更新到结果表的 Quantity
        /// </summary>
        public static void UpdateBillQuantity(Database db, DbConnection conn, string tableName, string goodsTableName, string keyField, string billTableName)
        {
            // Totals only the Quantity field; with no price field, Amount is left unchanged.
            UpdateBillQuantityAndAmount(db, conn, tableName, goodsTableName, keyField, billTableName, "Quantity", null);
        }

        /// <summary>
        /// 按单据商品表合计数量和金额(数量*单价),更新到结果表的 Quantity, Amount
        /// </summary>
        public static void UpdateBillQuantityAndAmount(Database db, DbConnection conn, string tableName, string goodsTableName, string keyField, string billTableName, string quantityField, string priceField)
        {
            StringBuilder sb = new StringBuilder();
            // Amount is set only when a price field is given.
            sb.AppendLine("UPDATE A SET Quantity = ISNULL(B.Quantity,0)" + (priceField == null ? "" : ", Amount = ISNULL(B.Amount,0)"));
            sb.AppendLine("FROM [" + tableName + "] A");
            // The inner join means bill rows with no goods rows are not updated and keep their old
            // totals.
            sb.AppendLine("     INNER JOIN ( SELECT G.[" + keyField + "], SUM(ISNULL(G.[" + quantityField + "],0)) AS Quantity");
            if (priceField != null)
                sb.AppendLine("                       , SUM(ISNULL(G.[" + quantityField + "],0) * ISNULL(G.[" + priceField + "],0)) AS Amount");
            sb.AppendLine("                  FROM [" + goodsTableName + "] G");
            // Only keys present in billTableName are summed, which limits the update to those
            // bills.
            sb.AppendLine("                  WHERE EXISTS (SELECT 1 FROM [" + billTableName + "] T WHERE T.[" + keyField + "] = G.[" + keyField + "])");
            sb.AppendLine("                  GROUP BY G.[" + keyField + "]");
            sb.AppendLine("     ) B ON A.[" + keyField + "] = B.[" + keyField + "]");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            comm.ExecuteNonQuery();
        }

        public static string GetTempTableName()
        {
            return DatabaseService.NewTempTableName();
        }

        /// <summary>
        /// 取单据某字段的值
        /// </summary>
        public static object GetScaleData(Database db, DbTransaction trans, string tableName, string keyField, string keyValue, string fieldName)
        {
            DbCommand comm = db.GetSqlStringCommand("SELECT [" + fieldName + "] FROM [" + tableName + "] WHERE [" + keyField + "] = @KeyValue");
            db.AddInParameter(comm, "KeyValue", DbType.AnsiString, keyValue);
            // Runs inside the given transaction, so it reads values written earlier in it.
            return db.ExecuteScalar(comm, trans);
        }

        /// <summary>
        /// 把单据渠道(customerField)的资料加入打印数据集,字段取自参数或选项 BillPrintCustomerFields,都未设时为全部字段
        /// </summary>
        public static void GetBillPrintCustomerInfoByOption(DataSet ds, Database db, string tableName, string keyField, string keyValue, string customerField, string resultTableName, string customerFields)
        {
            // Fields come from the argument if it has text, otherwise from the
            // BillPrintCustomerFields option, otherwise all Customer columns.
            if (string.IsNullOrWhiteSpace(customerFields)) customerFields = GetOptions("BillPrintCustomerFields");
            if (string.IsNullOrWhiteSpace(customerFields)) customerFields = "C.*";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT " + customerFields);
            sb.AppendLine("FROM Customer C");
            sb.AppendLine("     INNER JOIN [" + tableName + "] B ON B.[" + customerField + "] = C.Customer_ID");
            sb.AppendLine("WHERE B.[" + keyField + "] = @KeyValue");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "KeyValue", DbType.AnsiString, keyValue);
            DataTable dt = db.ExecuteDataSet(comm).Tables[0];
            dt.TableName = resultTableName;
            // A DataTable can belong to only one DataSet, so it is removed from the one
            // ExecuteDataSet made before being added to ds.
            dt.DataSet.Tables.Remove(dt);
            ds.Tables.Add(dt);
        }

        public static string GetOptions(string optionName)
        {
            return OptionsSetNet.GetOptionDataByName(optionName);
        }

        /// <summary>
        /// 尺码横向表(S1..Sn)转为纵向表: 其它字段加 Size(尺码), Quantity, 只留数量不为0的行
        /// </summary>
        public static void GetColDataFromSize(Database db, DbConnection conn, string sizeTableName, string tableName, DbTransaction trans = null)
        {
            DbCommand comm = db.GetSqlStringCommand("SELECT * FROM [" + sizeTableName + "] WHERE 1 = 0");
            comm.Connection = conn;
            comm.Transaction = trans;
            DataTable dt = db.ExecuteDataSet(comm).Tables[0];

            StringBuilder fields = new StringBuilder();
            StringBuilder union = new StringBuilder();
            foreach (DataColumn column in dt.Columns)
            {
                // The non-size columns are collected first because every UNION branch below
                // repeats them. Size columns are names like S1 or s12, matched case-insensitively.
                if (!Regex.IsMatch(column.ColumnName, "^S[0-9]+$", RegexOptions.IgnoreCase)) fields.AppendFormat("[{0}], ", column.ColumnName);
            }
            foreach (DataColumn column in dt.Columns)
            {
                if (!Regex.IsMatch(column.ColumnName, "^S[0-9]+$", RegexOptions.IgnoreCase)) continue;
                if (union.Length > 0) union.AppendLine(" UNION ALL");
                // For columns Goods_No, S1, S2 this makes two branches. Each one selects
                // [Goods_No], a FieldName ('S1' or 'S2') and that column as Quantity. The trailing
                // ", " of the field list separates it from FieldName.
                union.AppendFormat(" SELECT {0}'{1}' AS FieldName, [{1}] AS Quantity FROM [{2}]", fields, column.ColumnName.ToUpper(), sizeTableName);
            }

            StringBuilder sb = new StringBuilder();
            // Prefixes each kept field with the A. alias of the unioned rows.
            sb.AppendLine("SELECT " + fields.ToString().Replace("[", "A.[") + "GS.Size, A.Quantity");
            sb.AppendLine("INTO [" + tableName + "]");
            sb.AppendLine("FROM (" + union + ") A");
            // vGoodsSize maps each goods' size field to its size, so a size field that the goods
            // has no entry for drops out.
            sb.AppendLine("     INNER JOIN vGoodsSize GS ON GS.Goods_No = A.Goods_No AND GS.FieldName = A.FieldName");
            // Rows whose quantity is null or 0 are not kept.
            sb.AppendLine("WHERE ISNULL(A.Quantity,0) <> 0");
            comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
        }

        /// <summary>
        /// 尺码字段列表,isNullToZero 时为 ISNULL(Sn,0) AS Sn
        /// </summary>
        public static string GetListSizeString(bool isNullToZero)
        {
            StringBuilder sb = new StringBuilder();
            int sizeCount = GetMaxSizeCount();
            for (int i = 1; i <= sizeCount; i++)
            {
                // For a size count of 3 with isNullToZero this gives "ISNULL(S1,0) AS S1,
                // ISNULL(S2,0) AS S2, ISNULL(S3,0) AS S3"; without it, "S1, S2, S3".
                sb.AppendFormat(isNullToZero ? "{0}ISNULL(S{1},0) AS S{1}" : "{0}S{1}", i == 1 ? "" : ", ", i);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 单据的尺码纵向表(Goods_No, ColorID, Long, Size, Quantity),返回表名
        /// </summary>
        public static string GetBillSizeVerticalTable(Database db, DbConnection conn, DbTransaction trans, string tableName, string goodsTableName, string detailTableName, string keyField, string goodsKeyField, string keyValue, int sizeCount)
        {
            // Two temporary table names: one for the bill's size rows and one for the result.
            string sizeTableName = GetTempTableName();
            string resultTableName = GetTempTableName();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT B.Goods_No, C.ColorID, C.Long, " + SizeField.GetSizeField(sizeCount, "C.", ""));
            sb.AppendLine("INTO [" + sizeTableName + "]");
            sb.AppendLine("FROM [" + tableName + "] A");
            sb.AppendLine("     INNER JOIN [" + goodsTableName + "] B ON A.[" + keyField + "] = B.[" + keyField + "]");
            // Joins the bill to its goods rows by keyField and the goods to their size rows by
            // goodsKeyField.
            sb.AppendLine("     INNER JOIN [" + detailTableName + "] C ON B.[" + goodsKeyField + "] = C.[" + goodsKeyField + "]");
            sb.AppendLine("WHERE A.[" + keyField + "] = @KeyValue");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "KeyValue", DbType.AnsiString, keyValue);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            // The result table is created inside the same transaction, and its name is returned
            // for the caller to query.
            GetColDataFromSize(db, conn, sizeTableName, resultTableName, trans);
            return resultTableName;
        }
    }
}
