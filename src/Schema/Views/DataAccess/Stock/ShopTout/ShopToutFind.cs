/*
 * Builds a report of ShopTout bills by filtering them into a scratch table, filling its zero
 * placeholders and status flags through a series of UPDATE statements, and finally copying the
 * rows under display column names into the report's cached table. Query opens one connection and
 * passes it to every statement in turn, and each statement reads or writes the table named by
 * tableName. Each later step depends on the earlier ones: the difference column is computed only
 * after both quantity totals are written, and the final SELECT reads everything the updates
 * produced.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Eip.DAL;
using Torvoza.Eip.DAL.Controls;
using Torvoza.Report.Server;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// Report whose data comes only from Query; GetOutputItem contributes nothing.
    /// </summary>
    public class ShopToutFind : ReportBase
    {
        /// <summary>
        /// Returns null for any userNo, so this report supplies no output item set.
        /// </summary>
        public override DataSet GetOutputItem(string userNo)
        {
            return null;
        }

        /// <summary>
        /// Returns GetResultData built from the row count of the final SELECT INTO, after all
        /// intermediate statements have run on the same open connection.
        /// </summary>
        public override DataSet Query()
        {
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // Conditions must be registered on the manager before GetConditionSQL is called
                // below, since that call emits clauses only for the keys added here.
                QueryManager manager = new QueryManager(QueryCondition);
                manager.Database = db;

                // 删除报表缓存表
                ReportHelper.DropReportData(ID);
                // The drop above clears the cached report table so the final SELECT INTO can
                // create it again; this scratch table holds intermediate results for every step
                // below.
                string tableName = DatabaseService.NewTempTableName();

                // An empty name from these helpers means no filter; the checks before building the
                // WHERE clause skip the EXISTS clause in that case.
                string customerTable = Customer.GetCustomerTable(db, conn, QueryCondition, false);
                string inCustomerTable = Customer.GetCustomerTable(db, conn, QueryCondition, "incustomer", false);
                string goodsTable = Goods.GetGoodsTable(db, conn, QueryCondition, false);

                // Tri-state filter: blank adds no clause, a value converting to true keeps only
                // bills with a 'CMoveOut' print record, anything else keeps only bills without
                // one.
                string isprint = manager.GetDataByID("IsPrint");

                // 生成查询条件
                manager.AddSQLCondition("ShopToutID", "A.ShopToutID", DbType.AnsiString);
                manager.AddSQLCondition("Manual_ID", "A.Manual_ID", DbType.AnsiString);
                manager.AddSQLCondition("ShopApplyOutID", "A.ShopApplyOutID", DbType.AnsiString);

                manager.AddSQLCondition("Operator", "A.Operator", DbType.AnsiString);
                manager.AddSQLCondition("OperatorName", "RO.UserName", DbType.AnsiString);
                manager.AddSQLCondition("PostUser", "A.PostUser", DbType.AnsiString);
                manager.AddSQLCondition("PostUserName", "RP.UserName", DbType.AnsiString);

                // Both the Begin and End keys map to the same column.
                manager.AddSQLCondition("BillDateBegin", "A.Tout_Date", DbType.DateTime);
                manager.AddSQLCondition("BillDateEnd", "A.Tout_Date", DbType.DateTime);

                manager.AddSQLCondition("PostedDateBegin", "A.PostedDate", DbType.DateTime);
                manager.AddSQLCondition("PostedDateEnd", "A.PostedDate", DbType.DateTime);

                manager.AddSQLCondition("InputDateBegin", "A.Input_Date", DbType.DateTime);
                manager.AddSQLCondition("InputDateEnd", "A.Input_Date", DbType.DateTime);

                manager.AddSQLCondition("Posted", "A.Posted", DbType.Boolean);
                manager.AddSQLCondition("Flag", "A.Flag", DbType.Boolean);
                manager.AddSQLCondition("JiZhang", "A.JiZhang", DbType.Boolean);

                manager.AddSQLCondition("ToutShop", "A.ToutShop", DbType.AnsiString);
                manager.AddSQLCondition("TinShop", "A.TinShop", DbType.AnsiString);

                // Refers to B, the goods-line join, so a bill matches if any one of its lines has
                // the goods number.
                manager.AddSQLCondition("Goods_No", "B.Goods_No", DbType.AnsiString);

                // The zero placeholders are cast to this type so the scratch table's quantity
                // columns are created with it and can hold the totals written later.
                string quantityFieldType = Commons.GetQuantityFieldType();

                #region 生成临时表

                sql.Clear();
                // DISTINCT is needed because the inner join to ShopToutGoods yields one row per
                // goods line; it collapses them to one row per bill, and all totals and flags
                // start as zero placeholders.
                sql.AppendLine(
                    "SELECT DISTINCT A.ShopToutID, A.Tout_Date, A.Manual_ID, A.Posted, A.TinShop, CT.Abbrev TinShopAbbrev, ");
                sql.AppendLine(
                    " A.ToutShop, TOS.Abbrev AS ToutShopAbbrev, A.BuisnessManID, BM.Name As BuisnessManName, ");
                sql.AppendLine(" A.ShopApplyOutID, CAST(0 AS BIT) AS PrintStatus, ISNULL(a.Flag,0) As Flag, CAST(0 AS " +
                               quantityFieldType + ") AS Quantity, ");
                sql.AppendLine(" CAST(0 AS " + quantityFieldType + ") AS ShopTinQuantity, CAST(0 AS " +
                               quantityFieldType + ") AS ChangeQuantity, ");
                sql.AppendLine(" CAST(0 AS BIT) As IsForWay, CAST(0 AS BIT) As IsReceive, CAST(0 AS BIT) As IsInStock,");
                sql.AppendLine(
                    " CAST(0 AS Numeric(18,2)) As DpAmount, CAST(0 AS Numeric(18,2)) As Amount,");
                sql.AppendLine(" ISNULL(A.JiZhang,0) JiZhang, A.JiZhangOperator, A.JiZhangDate, A.Input_Date, A.PostedDate,");
                sql.AppendLine(" A.Operator, ro.UserName As OperatorName, A.PostUser, rp.UserName As PostUserName,");
                sql.AppendLine(" CAST(A.Remark AS VARCHAR(200)) AS Remark");
                sql.AppendLine("INTO " + tableName);
                sql.AppendLine("FROM ShopTout A");
                sql.AppendLine("     INNER JOIN [ShopToutGoods] B ON A.ShopToutID = B.ShopToutID");
                // Inner join: a bill whose TinShop has no Customer row is excluded, while
                // ToutShop, operator, post user and BuisnessMan use left joins and keep the bill
                // with null names.
                sql.AppendLine("     INNER JOIN [Customer] CT ON CT.Customer_ID = A.TinShop");
                sql.AppendLine("     LEFT  JOIN [Customer] TOS ON TOS.Customer_ID = A.ToutShop");
                sql.AppendLine("     LEFT  JOIN [RIGHT] RO ON RO.UserNO = A.Operator");
                sql.AppendLine("     LEFT  JOIN [RIGHT] RP ON RP.UserNO = A.PostUser");
                sql.AppendLine("     LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
                // Lets every optional clause below start with AND.
                sql.AppendLine(" WHERE 1 = 1 ");
                
                // The else pairs with the inner if, so a blank isprint adds neither clause.
                if (!string.IsNullOrWhiteSpace(isprint))
                    if (ConvertService.ConvertToBool(isprint))
                        sql.AppendLine("     AND EXISTS( SELECT 1 FROM BillPrint WHERE BillType = 'CMoveOut' AND BillNo = A.ShopToutID )");
                    else
                        sql.AppendLine("     AND NOT EXISTS( SELECT 1 FROM BillPrint WHERE BillType = 'CMoveOut' AND BillNo = A.ShopToutID )");
                    
                if (!string.IsNullOrEmpty(customerTable))
                    sql.AppendLine("     AND EXISTS (SELECT 1 FROM [" + customerTable + "] WHERE Customer_ID = A.ToutShop)");

                if (!string.IsNullOrEmpty(inCustomerTable))
                    sql.AppendLine("     AND EXISTS (SELECT 1 FROM [" + inCustomerTable + "] WHERE Customer_ID = A.TinShop)");
                
                if (!string.IsNullOrEmpty(goodsTable))
                    sql.AppendLine("     AND EXISTS (SELECT 1 FROM [" + goodsTable + "] WHERE Goods_No = B.Goods_No)");

                sql.AppendLine(manager.GetConditionSQL());

                // The manager is passed along with the text, since the condition SQL appended
                // above came from it.
                DatabaseHelper.ExecuteCommand(db, conn, sql.ToString(), manager);

                #endregion

                #region 标识已经打印的记录

                // Resets the builder for the next statement, the same effect as Clear.
                sql.Length = 0;
                // Marks printed bills regardless of the IsPrint filter; bills without a 'CMoveOut'
                // BillPrint row keep the placeholder 0.
                sql.AppendLine(" UPDATE A SET PrintStatus = 1");
                sql.AppendLine(" FROM [" + tableName + "] A");
                sql.AppendLine(" WHERE EXISTS( SELECT 1 FROM BillPrint ");
                sql.AppendLine("               WHERE BillType = 'CMoveOut' AND A.ShopToutID = BillNo )");
                DatabaseHelper.ExecuteCommand(db, conn, sql.ToString());
                #endregion

                #region 更新的是否有配送收货记录

                sql.Length = 0;
                // A bill with no ShopTin row referencing it gets IsForWay = 1; any matching
                // ShopTin leaves it at 0.
                sql.AppendLine(" UPDATE [" + tableName + "] SET IsForWay = 1 ");
                sql.AppendLine(" WHERE NOT Exists( ");
                sql.AppendLine("      SELECT ShopToutID FROM ShopTin ");
                sql.AppendLine("      WHERE 1 = 1 AND [" + tableName + "].ShopToutID = ShopToutID)");
                DatabaseHelper.ExecuteCommand(db, conn, sql.ToString());
                #endregion

                #region 更新信息

                sql.Length = 0;
                // Inner join: bills with no ShopTin row keep IsInStock = 0; otherwise it becomes 1
                // only when the ShopTin row's Posted is 1.
                sql.AppendLine(" UPDATE [" + tableName + "] SET IsInStock = CASE WHEN ISNULL(B.Posted,0) = 1 THEN 1 ELSE 0 END ");
                sql.AppendLine(" FROM [" + tableName + "] A INNER JOIN  ShopTin B ON A.ShopToutID = B.ShopToutID");
                sql.AppendLine(" WHERE 1 = 1 ");
                DatabaseHelper.ExecuteCommand(db, conn, sql.ToString());
                #endregion

                #region 更新调出总数量和总金额

                // When nonzero and a goods table exists, totals cover only the selected goods;
                // otherwise they cover every line of the bill. Example: lines of 5 × G1 and 3 × G2
                // with only G1 selected give 5 with the flag, 8 without.
                int isSearchByGoods = ConvertService.ConvertToInt(manager.GetDataByID("IsSearchByGoods"));
                sql.Length = 0;
                // Amount sums quantity times BalancePrice and DpAmount sums quantity times the out
                // shop's DpPriceByBatch from vGoodsDpPrice; a missing price counts as 0, so 2
                // units at 50 add 100 to Amount.
                sql.AppendLine(" UPDATE A SET Quantity = ISNULL(B.Quantity,0), Amount = ISNULL(B.Amount,0), DpAmount = ISNULL(B.DpAmount,0)");
                sql.AppendLine(" FROM [" + tableName + "] A");
                sql.AppendLine("    INNER JOIN (");
                sql.AppendLine("        SELECT A.ShopToutID, SUM(ISNULL(A.Quantity,0)) As Quantity,");
                sql.AppendLine("               SUM(ISNULL(A.Quantity,0) * ISNULL(A.BalancePrice,0) ) As Amount,");
                sql.AppendLine("               SUM(ISNULL(A.Quantity,0) * ISNULL(C.DpPriceByBatch,0) ) As DpAmount");
                sql.AppendLine("        FROM [ShopToutGoods] A ");
                sql.AppendLine("             INNER JOIN ShopTout B ON A.ShopToutID = B.ShopToutID");
                sql.AppendLine("             LEFT  JOIN vGoodsDpPrice C ON A.Goods_No = C.Goods_No AND B.ToutShop = C.Customer_ID");
                // Aggregates only bills already in the scratch table, so unrelated bills are not
                // summed.
                sql.AppendLine("        WHERE EXISTS( SELECT 1 FROM "+tableName+" WHERE A.ShopToutID = ShopToutID )");

                if (isSearchByGoods != 0 && !string.IsNullOrWhiteSpace(goodsTable))
                    sql.AppendLine("     AND EXISTS (SELECT 1 FROM [" + goodsTable + "] WHERE Goods_No = A.Goods_No)");
                sql.AppendLine("        GROUP BY A.ShopToutID");
                sql.AppendLine("    ) B ON A.ShopToutID = B.ShopToutID");

                DatabaseHelper.ExecuteCommand(db, conn, sql.ToString());
                #endregion

                #region 更新调入总数量
                sql.Length = 0;
                // Sums received quantities over every ShopTin of the bill; IsReceive is 1 when
                // that sum is nonzero. Bills absent from the subquery keep 0 in both columns.
                sql.AppendLine(" UPDATE A SET ShopTinQuantity = ISNULL(B.Quantity,0), IsReceive = (CASE WHEN ISNULL(B.Quantity,0)<>0 THEN 1 ELSE 0 END) ");
                sql.AppendLine(" FROM [" + tableName + "] A");
                sql.AppendLine("    INNER JOIN (");
                sql.AppendLine("        SELECT A.ShopToutID, SUM(B.Quantity) AS Quantity ");
                sql.AppendLine("        FROM ShopTin A ");
                sql.AppendLine("        INNER JOIN [ShopTinSSGoods] B ON A.ShopTinID = B.ShopTinID");
                sql.AppendLine("        WHERE EXISTS( SELECT 1 FROM [" + tableName + "] WHERE A.ShopToutID = ShopToutID )");

                if (isSearchByGoods != 0 && !string.IsNullOrWhiteSpace(goodsTable))
                    sql.AppendLine("     AND EXISTS (SELECT 1 FROM [" + goodsTable + "] WHERE Goods_No = B.Goods_No)");
                sql.AppendLine("        GROUP BY A.ShopToutID");
                sql.AppendLine("    ) B ON A.ShopToutID = B.ShopToutID");

                DatabaseHelper.ExecuteCommand(db, conn, sql.ToString());
                #endregion

                #region 更新差异数
                // Must run after both totals are written; for example 8 sent and 5 received gives
                // 3.
                string sql1 =
                    string.Format("UPDATE [{0}] SET ChangeQuantity = ISNULL(Quantity,0) - ISNULL(ShopTinQuantity,0) "
                        , tableName
                        );

                DatabaseHelper.ExecuteCommand(db, conn, sql1);
                #endregion

                #region 最后查找

                sql.Length = 0;
                // IDENTITY in the select list is valid here because the statement is a SELECT INTO
                // that creates the cached table.
                sql.AppendLine(
                    "SELECT IDENTITY(INT, 1, 1) AS RowNumber, ShopToutID AS [单号], Manual_ID AS [手工单号], Tout_Date AS [日期]");
                sql.AppendLine(
                    ", ShopApplyOutID AS [调出通知单], rtrim(ToutShop) AS [调出渠道编号], ToutShopAbbrev AS [调出渠道简称], rtrim(TinShop) AS [调入渠道编号]");
                sql.AppendLine(
                    ", TinShopAbbrev AS [调入渠道简称], BuisnessManID AS [营业员编号], BuisnessManName AS [营业员名称], Quantity AS [数量]");
                // The DpAmount and Amount columns appear only for users holding the matching
                // right, so the column set of the result varies by user.
                if(Right.IsHaveRight(UserNo, "ShowDpPrice"))
                    sql.AppendLine(", DpAmount AS [吊牌额]");

                if (Right.IsHaveRight(UserNo, "ShopLoadOutShowBalancePrice"))
                    sql.AppendLine("     , Amount AS [结算额]");

                sql.AppendLine("     , ShopTinQuantity AS [业务状态#调入数], ChangeQuantity AS [业务状态#差异数]");
                sql.AppendLine("     , IsForWay AS [业务状态#在途], IsReceive AS [业务状态#收货], IsInStock AS [业务状态#入库]");
                sql.AppendLine("     , JiZhang AS [记账状态#记账], JiZhangOperator AS [记账状态#记账人], JiZhangDate AS [记账状态#记账日期]");
                sql.AppendLine("     , Operator AS [单据状态#操作员], Input_Date AS [单据状态#录入日期]");
                sql.AppendLine("     , Posted AS [单据状态#审核], PostUser AS [单据状态#审核人], PostedDate AS [单据状态#审核日期]");
                sql.AppendLine("     , PrintStatus AS [单据状态#打印], Flag AS [单据状态#完成], Remark AS [备注]");

                sql.AppendLine("INTO " + ReportHelper.GetTempDatabaseTable(ID));
                sql.AppendLine(" FROM [" + tableName + "]");

                // Newest dates first, then bill number ascending within a date.
                sql.AppendLine(" ORDER BY Tout_Date DESC, ShopToutID ASC");

                // The row count returned by this final statement is what GetResultData receives.
                int rowCount = DatabaseHelper.ExecuteCommand(db, conn, sql.ToString());
                #endregion
                
                return GetResultData(rowCount, "");
            }
        }
    }
}
