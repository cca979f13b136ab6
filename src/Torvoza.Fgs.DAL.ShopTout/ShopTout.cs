/*
 * Reads and writes shop transfer-out bills (ShopTout). Each bill is a header row with goods rows,
 * per-colour size-quantity detail rows, accounting and accounting-list rows, and a
 * shipping-address row. The read methods return DataSets whose table names Save expects back. Save
 * uploads those tables to temp tables, renumbers goods-row IDs and replaces the stored child rows
 * inside one transaction. Post does the stock posting, label updates and accounting generation
 * within a caller's transaction, and may create and post a matching transfer-in bill. The public
 * Post and DeleteByID wrappers commit first and only then run a central task. The find methods
 * stage matching bills in a temp table on one open connection, fill their quantities, then page or
 * count from that table.
 */
namespace Torvoza.Fgs.DAL
{
    using Microsoft.Practices.EnterpriseLibrary.Data;
    using PluginManager;
    using Torvoza.Central;
    using Torvoza.Common;
    using Torvoza.Common.Dal;
    using Torvoza.Common.QueryManager;
    using Torvoza.Core;
    using Torvoza.Eip.DAL.Controls;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using System.Text;
    using System.Web;

    /// <summary>
    /// Stateless static class: every method creates its own Database. The public write methods open
    /// their own connection and transaction. The overloads that take db, conn and trans run inside
    /// the caller's transaction and contain no commit or rollback of their own.
    /// </summary>
    public class ShopTout
    {
        /// <summary>
        /// Sends three SELECTs in one batch and names the result tables by position, so the
        /// statements must stay in this order. No bill filter is applied: every bill, goods row and
        /// detail row comes back. The INNER JOINs drop bills whose ToutShop has no Customer row,
        /// goods rows with no Goods row, and detail rows with no matching colour-view row.
        /// </summary>
        public static DataSet SelectAll()
        {
            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine("SELECT a.*, ct.Abbrev AS CustomerAbv, ct.Customer_Na, ro.UserName AS OperatorName, rp.UserName AS PostUserName");
            sb.AppendLine("FROM ShopTout a ");
            sb.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.ToutShop");
            sb.AppendLine("     LEFT JOIN [Right] ro ON ro.UserNo = a.Operator");
            sb.AppendLine("     LEFT JOIN [Right] rp ON rp.UserNo = a.PostUser");
            // WHERE 1 = 1 lets more AND conditions be appended to this statement without checking
            // whether a WHERE clause already exists.
            sb.AppendLine("WHERE 1 = 1");
            sb.AppendLine("");
            sb.AppendLine("SELECT b.*, g.Goods_Name ");
            sb.AppendLine("FROM ShopToutGoods b ");
            sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
            sb.AppendLine("");
            sb.AppendLine("SELECT c.*, vgc.Color ");
            sb.AppendLine("FROM ShopToutDetail c ");
            sb.AppendLine("     INNER JOIN ShopToutGoods b ON b.ShopToutGoodsID = c.ShopToutGoodsID ");
            sb.AppendLine("     INNER JOIN vGoodsColorID vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            DataSet ds = db.ExecuteDataSet(comm);
            // Tables[0], [1] and [2] follow the order of the three SELECT statements above.
            // Renaming them gives callers the same table names that SelectByID and the print
            // methods use.
            ds.Tables[0].TableName = "ShopTout";
            ds.Tables[1].TableName = "ShopToutGoods";
            ds.Tables[2].TableName = "ShopToutDetail";
            return ds;
        }

        /// <summary>
        /// Builds the editable DataSet for one bill as six tables: ShopTout, ShopToutGoods,
        /// ShopToutDetail, AccountingList, Accounting and ShopLoadOutAddress, which are the names
        /// Save reads back. Every query runs separately on one open connection. From the second
        /// query on, each result table is detached from its temporary DataSet and moved into
        /// result. sUserNo and sModuleID only choose the extra goods columns through
        /// GetGoodsSchemeField. An ID that matches no bill yields the six tables with no rows.
        /// </summary>
        public static DataSet SelectByID(string shopToutID, string sUserNo, string sModuleID)
        {
            DataSet result = null;
            StringBuilder sb = new StringBuilder();

            // sField is a SQL fragment spliced straight into the goods SELECT list after a column
            // with no trailing comma, so any value here must begin with a comma. When it is blank,
            // the default ', g.Pattern, g.Item' is used instead.
            string sField = Commons.GetGoodsSchemeField(sUserNo, sModuleID, "");

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                sb.Length = 0;
                sb.AppendLine("SELECT a.*, ct.Abbrev AS ToutShopAbv, ct.Customer_Na AS ToutShopName,tos.Abbrev AS TinShopAbv, ");
                sb.AppendLine("       tos.Customer_Na AS TinShopName, ro.UserName AS OperatorName, rp.UserName AS PostUserName, bm.Name As BuisnessManName ");
                sb.AppendLine("      ,ca.AddressID,ca.Address");
                sb.AppendLine(" ,jp.UserName AS JiZhangOperatorName,mp.UserName AS Modi_OperatorName");
                // The bill's own ExpressNo and LogisticsId win. When they are NULL, the values
                // from the printing-log row with OrderType 6 for this bill are used.
                // IsEPrintExpress works the same way: it takes the bill's IsPrintExpress,
                // otherwise 1 when a log row exists and 0 when none does.
                sb.AppendLine(", COALESCE(A.ExpressNo, DPL.ExpressNo) BillExpressNo, COALESCE(A.LogisticsId, DPL.LogisticsId) BillLogisticsId, DPL.EBillType, DPL.RequestData");
                sb.AppendLine(", COALESCE(A.IsPrintExpress, (CASE WHEN DPL.OrderNO IS NULL THEN 0 ELSE 1 END)) IsEPrintExpress");
                sb.AppendLine("FROM ShopTout a ");
                // ToutShop uses an INNER JOIN, so a bill whose ToutShop has no Customer row
                // returns no header row. Its goods and detail rows are still returned by the
                // queries below, which do not join Customer.
                sb.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TOutShop");
                // The address join matches on both TinShop and AddressID. An AddressID that
                // belongs to a different customer therefore leaves the joined AddressID and
                // Address columns NULL.
                sb.AppendLine("     LEFT JOIN CustomerAddress ca ON a.TInShop=ca.Customer_ID AND ca.AddressID = a.AddressID");
                sb.AppendLine("     LEFT  JOIN Customer tos ON tos.Customer_ID = a.TinShop");
                sb.AppendLine("     LEFT  JOIN [Right] ro ON ro.UserNo = a.Operator");
                sb.AppendLine("     LEFT  JOIN [Right] rp ON rp.UserNo = a.PostUser");
                sb.AppendLine("     LEFT JOIN [Right] jp ON jp.UserNo=a.JiZhangOperator");
                sb.AppendLine("     LEFT JOIN [Right] mp ON mp.UserNo=a.Modi_Operator");
                sb.AppendLine("     LEFT  JOIN [BuisnessMan] bm ON a.BuisnessManID = bm.BuisnessManID");
                sb.AppendLine("     LEFT JOIN DocumentPrintingLog DPL ON DPL.OrderNO = A.ShopToutID AND DPL.OrderType = 6");
                sb.AppendLine("WHERE a.ShopToutID = @ShopToutID");

                DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                result = db.ExecuteDataSet(comm);
                result.Tables[0].TableName = "ShopTout";

                sb.Length = 0;
                // vdp prices the goods for the sending shop and vdp2 for the receiving shop; LEFT
                // JOINs keep goods rows that have no price row for either shop.
                sb.AppendLine("SELECT b.*, g.Goods_Name, g.UnitPrice AS DpPrice, vdp.DpPriceByBatch, vdp.DpPriceByRetail, g.Size_Class ");
                sb.AppendLine("            ,vdp2.DpPriceByBatch AS InDpPriceByBatch, vdp2.DpPriceByRetail AS InDpPriceByRetail");
                if (string.IsNullOrWhiteSpace(sField))
                    sField = ", g.Pattern, g.Item";
                sb.AppendLine(sField);
                sb.AppendLine("FROM ShopToutGoods b");
                sb.AppendLine("     INNER JOIN ShopTout a ON a.ShopToutID = b.ShopToutID");
                sb.AppendLine("     INNER JOIN Goods g ON g.Goods_No = b.Goods_No");
                sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = b.Goods_No AND vdp.Customer_ID = a.ToutShop");
                sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp2 ON vdp2.Goods_No = b.Goods_No AND vdp2.Customer_ID = a.TinShop");
                sb.AppendLine("WHERE b.ShopToutID = @ShopToutID ");
                //增加按货号排序
                if (OptionsSetNet.GetOptionDataByName("DetailOrderByGoods_No") == "1")
                {
                    sb.AppendLine("ORDER BY b.Goods_No ASC ");
                }
                else
                {
                    sb.AppendLine("ORDER BY b.ShopToutGoodsID ASC ");
                }

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                DataSet dsTemp = db.ExecuteDataSet(comm);
                // A DataTable can belong to only one DataSet, so it is removed from dsTemp before
                // being added to result. The emptied dsTemp is then cleared and disposed. The same
                // pattern repeats for each following table.
                DataTable dtTemp = dsTemp.Tables[0];
                dtTemp.TableName = "ShopToutGoods";
                dsTemp.Tables.Remove(dtTemp);
                result.Tables.Add(dtTemp);
                dsTemp.Clear();
                dsTemp.Dispose();

                sb.Length = 0;
                sb.AppendLine("SELECT c.*, vgc.Color");
                sb.AppendLine("FROM ShopToutDetail c ");
                sb.AppendLine("     INNER JOIN ShopToutGoods b ON b.ShopToutGoodsID = c.ShopToutGoodsID ");
                // Detail rows join the colour view with an INNER JOIN, so a detail row whose
                // ColorID has no colour row for its goods is not returned.
                sb.AppendLine("     INNER JOIN vGoodsColor vgc ON vgc.Goods_No = b.Goods_No AND vgc.ColorID = c.ColorID");
                sb.AppendLine("WHERE b.ShopToutID = @ShopToutID ");

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                dsTemp = db.ExecuteDataSet(comm);
                dtTemp = dsTemp.Tables[0];
                dtTemp.TableName = "ShopToutDetail";
                dsTemp.Tables.Remove(dtTemp);
                result.Tables.Add(dtTemp);
                dsTemp.Clear();
                dsTemp.Dispose();

                sb.Length = 0;
                // AccountingList rows are found through their Accounting parent (ModuleID
                // 'ShopTout', BillID = this bill). DpPrice is the batch price for the parent's
                // RegistrationID customer. Discount is always a constant 0 of type Decimal(9,2).
                sb.AppendLine("SELECT a.AccountingID,a.Goods_No,g.Goods_Name,vdp.DpPriceByBatch AS DpPrice,Price,CAST(0 AS Decimal(9,2)) AS Discount,Quantity,Amount");
                sb.AppendLine("FROM AccountingList a ");
                sb.AppendLine("     INNER JOIN Accounting b ON a.AccountingID=b.AccountingID ");
                sb.AppendLine("     LEFT JOIN Goods g ON a.Goods_No=g.Goods_No ");
                sb.AppendLine("     LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No=a.Goods_No AND vdp.Customer_ID=b.RegistrationID");
                sb.AppendLine("WHERE b.ModuleID='ShopTout' AND b.BillID=@ShopToutID ");

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                dsTemp = db.ExecuteDataSet(comm);
                dtTemp = dsTemp.Tables[0];
                dtTemp.TableName = "AccountingList";
                dsTemp.Tables.Remove(dtTemp);
                result.Tables.Add(dtTemp);
                dsTemp.Clear();
                dsTemp.Dispose();

                sb.Length = 0;
                // Accounting rows carry the type name from DictAccountingType and the short name
                // of the registering customer; LEFT JOINs keep rows whose type or customer is not
                // found.
                sb.AppendLine("Select a.*,dat.AccountingName,ct.Abbrev RegistrationAbbrev");
                sb.AppendLine("FROM Accounting a ");
                sb.AppendLine("     LEFT JOIN DictAccountingType dat ON a.AccountingType=dat.AccountingType ");
                sb.AppendLine("     LEFT JOIN Customer ct ON a.RegistrationID=ct.Customer_ID");
                sb.AppendLine("WHERE a.ModuleID='ShopTout' AND a.BillID=@ShopToutID ");

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                dsTemp = db.ExecuteDataSet(comm);
                dtTemp = dsTemp.Tables[0];
                dtTemp.TableName = "Accounting";
                dsTemp.Tables.Remove(dtTemp);
                result.Tables.Add(dtTemp);
                dsTemp.Clear();
                dsTemp.Dispose();

                sb.Length = 0;
                // The shipping-address table is keyed by ShopLoadOutID, which holds the ShopTout
                // bill number. Save writes it back under that same key.
                sb.AppendLine("SELECT * FROM ShopLoadOutAddress");
                sb.AppendLine("WHERE ShopLoadOutID = @ShopToutID ");

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                dsTemp = db.ExecuteDataSet(comm);
                dtTemp = dsTemp.Tables[0];
                dtTemp.TableName = "ShopLoadOutAddress";
                dsTemp.Tables.Remove(dtTemp);
                result.Tables.Add(dtTemp);
                dsTemp.Clear();
                dsTemp.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Convenience overload: empty user and module values go to the scheme lookup. If that
        /// lookup yields no fields, the default Pattern and Item columns are used.
        /// </summary>
        public static DataSet SelectByID(string shopToutID)
        {
            return SelectByID(shopToutID, string.Empty, string.Empty);
        }

        /// <summary>
        /// Writes a bill DataSet shaped like SelectByID's output back to the database and returns
        /// the bill number, which is newly generated when isModify is false. The tables are
        /// uploaded, normalised and totalled outside the transaction. Inside it, one batch either
        /// updates the header and replaces every child row (modify) or inserts everything under the
        /// new number (create), and goods labels are saved after it. Any exception rolls back and
        /// is rethrown to the caller.
        /// </summary>
        public static string Save(DataSet dsShopTout, bool isModify, string shopToutID, string userNo)
        {
            // AcceptChanges removes rows marked Deleted and marks the remaining rows unchanged.
            // Rows deleted in the editor are therefore gone before upload, and the save logic
            // never looks at row states.
            dsShopTout.AcceptChanges();

            int sizeCount = Generic.GetMaxSizeCount();
            // idWidth is the goods-row ID width minus 10. It is used as the width of the
            // zero-padded row-number suffix appended to the bill number when goods rows are
            // renumbered. Example: an ID width of 14 gives a 4-digit suffix.
            int idWidth = Generic.GetBillGoodsIDWidth() - 10;
            bool hasIsAgent = Generic.ExistColumn("ShopTout", "IsAgent");
            //加盟商字段

            bool hasBuisnessMan = Generic.ExistColumn("ShopTout", "BuisnessManID");
            //业务员字段
            string shopApplyoutID = Torvoza.Core.ConvertService.ConvertToString(dsShopTout.Tables["ShopTout"].Rows[0]["ShopApplyOutID"]).Trim();
            //调出申请单号
            string toutShop = Torvoza.Core.ConvertService.ConvertToString(dsShopTout.Tables["ShopTout"].Rows[0]["ToutShop"]).Trim();

            // The option is read for the sending shop. A value of '1' lets several transfer-out
            // bills reference the same request bill. Any other value makes a second reference fail
            // in the check inside the transaction.
            bool multipleReference = ChannelOptionsSet.GetCustomerOptionData(toutShop, "Cust_ApplyOutMultipleReference") == "1";
            //审核调出时多次引用调出申请单

            StringBuilder sb = new StringBuilder();
            DbCommand comm = null;
            DbTransaction trans = null;
            Database db = DatabaseService.NewDatabase();
            
            // The connection is opened here and shared by the upload, the recalculation and the
            // transaction, because all of them read the same uploaded tables.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                DataTable dtMaster = dsShopTout.Tables["ShopTout"];
                // Each client table is copied to a table whose name is returned and then spliced
                // into the SQL below. Every statement that reads these tables runs on this same
                // conn.
                string strTmpShopTout = DatabaseService.DataTableToSqlTmpTable(db, conn, dsShopTout.Tables["ShopTout"]);
                string strTmpShopToutGoods = DatabaseService.DataTableToSqlTmpTable(db, conn, dsShopTout.Tables["ShopToutGoods"]);
                string strTmpShopToutDetail = DatabaseService.DataTableToSqlTmpTable(db, conn, dsShopTout.Tables["ShopToutDetail"]);
                string strTmpAccountingList = DatabaseService.DataTableToSqlTmpTable(db, conn, dsShopTout.Tables["AccountingList"]);
                string strTmpShopLoadOutAddress = DatabaseService.DataTableToSqlTmpTable(db, conn, dsShopTout.Tables["ShopLoadOutAddress"]);
                string strTmpAccounting = DatabaseService.DataTableToSqlTmpTable(db, conn, dsShopTout.Tables["Accounting"]);
                string tempTableName, strSizeFields, strSizeFieldsSum;

                // Grade is set to '' where it is NULL, so goods rows without a grade are stored
                // with an empty string rather than NULL.
                string sqlstr = string.Format("UPDATE [{0}] SET Grade=ISNULL(Grade,'')", strTmpShopToutGoods);
                comm = db.GetSqlStringCommand(sqlstr);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                //如果修改则删除从新生成.修改时,如果货号相等则相应的进行明细的修改,有新的加上.否则删除
                //1.明细更新商品临时表的尺码数量
                //合计商品临时表的数量
                tempTableName = DatabaseService.NewTempTableName();
                // For sizeCount 3, strSizeFields becomes ', S1, S2, S3' for the column lists, and
                // strSizeFieldsSum becomes '0+ ISNULL(S1,0)+ ISNULL(S2,0)+ ISNULL(S3,0)'. The
                // leading 0 keeps the expression valid even when sizeCount is 0.
                strSizeFields = "";
                strSizeFieldsSum = "0";
                for (int i = 1; i <= sizeCount; i++)
                {
                    strSizeFields += string.Format(", S{0}", i.ToString());
                    strSizeFieldsSum += string.Format("+ ISNULL(S{0},0)", i.ToString());
                }
                sb.Length = 0;
                // Each goods row's Quantity is recomputed as the total of all size columns of its
                // detail rows, which overwrites the Quantity sent by the client. Example: detail
                // rows with S1=2, S2=1 and S1=0, S2=4 give Quantity 7. A goods row with no detail
                // rows is not matched by the inner join and keeps the Quantity it was sent with.
                sb.AppendLine(" UPDATE A SET A.Quantity = B.Quantity");
                sb.AppendLine(" FROM [" + strTmpShopToutGoods + "] A");
                sb.AppendLine("     INNER JOIN ( SELECT ShopToutGoodsID,SUM(" + strSizeFieldsSum + ") Quantity ");
                sb.AppendLine("                  FROM [" + strTmpShopToutDetail + "] ");
                sb.AppendLine("                  GROUP BY ShopToutGoodsID ");
                sb.AppendLine("     ) B ON A.ShopToutGoodsID = B.ShopToutGoodsID");

                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                // The transaction starts only after the upload and recalculation, which change
                // only the uploaded tables. Everything that changes the real tables runs under
                // trans.
                trans = conn.BeginTransaction();
                try
                {
                    #region 验证调出数量是否超过调出申请单数量
                    // Only a new bill that references a request bill is checked. A reference count
                    // above zero means some ShopTout already carries that ShopApplyOutID, and
                    // unless the sending shop allows multiple references the save is refused with
                    // an exception. Edits of an existing bill skip this check.
                    if (!isModify)
                    {
                        if (!string.IsNullOrEmpty(shopApplyoutID))
                        {
                            if (!multipleReference)
                            {
                                if (Generic.CheckBillReferenceCount(db, conn, trans, "ShopTout", "ShopApplyOutID", shopApplyoutID) > 0)
                                {
                                    throw new Exception(string.Format("店铺调出通知单[{0}]已经调出,请检查!", shopApplyoutID));
                                }
                            }
                        }
                    }
                    #endregion

                    if (isModify)
                    {
                        //主档
                        sb.Length = 0;
                        // Posted decides which operator column the update touches. For a posted
                        // bill, the current user is recorded as JiZhangOperator with the server
                        // time and Operator is left unchanged. Otherwise Operator is copied from
                        // the uploaded header. Modi_Operator is set to the current user in both
                        // cases.
                        bool isposted = Torvoza.Core.ConvertService.ConvertToBool(dtMaster.Rows[0]["Posted"]);
                        // The header update copies the editable columns from the uploaded header
                        // table. Because it joins on ShopToutID and also filters on @ShopToutID,
                        // nothing is updated when the uploaded row's ShopToutID differs from the
                        // shopToutID argument.
                        sb.AppendLine("UPDATE  a");
                        sb.AppendLine("SET     ToutShop = b.ToutShop, TinShop = b.TinShop, Tout_Date = b.Tout_Date, LoadOutMode = b.LoadOutMode, LoadInMode = b.LoadInMode, ");
                        sb.AppendLine("        remark = b.remark, ");
                        sb.AppendLine("        Manual_ID = b.Manual_ID,ShopApplyOutID=b.ShopApplyOutID,");
                        sb.AppendLine("        Modi_Date = GETDATE() ");
                        sb.AppendLine("        , AddressID=b.AddressID");
                        if (hasBuisnessMan)
                            sb.AppendLine("        , BuisnessManID = b.BuisnessManID ");
                        if (isposted)
                            sb.AppendLine(",JiZhangOperator = @userNo,JiZhangDate = GETDATE()");
                        else
                            sb.AppendLine(",Operator = b.Operator");
                        sb.AppendLine("      , Modi_Operator = @userNo , Modi_OperatorTime = GETDATE() ");
                        sb.AppendLine("FROM    ShopTout a");
                        sb.AppendFormat("      INNER JOIN [{0}] b ON a.ShopToutID = b.ShopToutID \n", strTmpShopTout);
                        sb.AppendLine("WHERE   a.ShopToutID = @ShopToutID");

                        sb.AppendLine("");
                        //生成新的明细子项ID
                        sb.AppendLine("SELECT  ShopToutGoodsID AS OldShopToutGoodsID ,");
                        // Renumbering example: with idWidth 4 and goods rows whose old IDs end in
                        // 0007 and 0002, the rows are ordered by that numeric suffix (2, then 7)
                        // and get row numbers 1 and 2. The new IDs are therefore @ShopToutID
                        // followed by '0001' and '0002'. Gaps left by deleted rows close up, and
                        // IDs sent from a different bill take this bill's prefix.
                        sb.AppendFormat("        @ShopToutID + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER ( ORDER BY CAST(RIGHT(ShopToutGoodsID,{0}) AS INT) ) AS VARCHAR(10)) , {0}) AS NewShopToutGoodsID \n",
                            idWidth);
                        // The old-to-new mapping table must exist before either update below,
                        // because the goods update overwrites the old IDs the mapping is keyed on.
                        // Detail rows are remapped through the same pairs, so they keep pointing
                        // at their goods row.
                        sb.AppendLine("INTO    " + tempTableName);
                        sb.AppendLine("FROM    " + strTmpShopToutGoods);

                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopToutGoodsID = b.NewShopToutGoodsID ");
                        sb.AppendFormat("FROM {0} a \n", strTmpShopToutGoods);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopToutGoodsID = b.OldShopToutGoodsID \n", tempTableName);
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopToutGoodsID = b.NewShopToutGoodsID");
                        sb.AppendFormat("FROM {0} a \n", strTmpShopToutDetail);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopToutGoodsID = b.OldShopToutGoodsID \n", tempTableName);


                        //明细
                        sb.AppendLine("DELETE  c");
                        sb.AppendLine("FROM    ShopToutDetail c");
                        sb.AppendLine("        INNER JOIN ShopToutGoods b ON b.ShopToutGoodsID = c.ShopToutGoodsID");
                        sb.AppendLine("WHERE   b.ShopToutID = @ShopToutID");

                        sb.AppendLine("DELETE FROM ShopToutGoods WHERE ShopToutID = @ShopToutID");

                        sb.AppendLine("");
                        //商品子表
                        sb.AppendLine("INSERT  INTO ShopToutGoods ( ShopToutGoodsID, ShopToutID, Goods_No, Grade,");
                        sb.AppendLine("                            Quantity, UnitPrice, BalancePrice, InPrice,Discount,LoadOutDiscount, Explain");
                        sb.AppendLine("                           )");
                        sb.AppendLine("        SELECT  ShopToutGoodsID, ShopToutID, Goods_No, Grade,");
                        sb.AppendLine("                Quantity, UnitPrice, BalancePrice, InPrice,Discount,LoadOutDiscount, Explain");
                        // Modify mode inserts the uploaded ShopToutID column unchanged, while
                        // create mode writes @ShopToutID. Uploaded goods rows of an edited bill
                        // must therefore already carry this bill's number.
                        sb.AppendLine("        FROM    " + strTmpShopToutGoods);

                        sb.AppendLine("");
                        //尺码子表
                        sb.AppendLine("");
                        // Only ShopToutGoodsID, ColorID, Long and S1 to S{sizeCount} are copied
                        // for detail rows. Size columns beyond the configured count are not saved.
                        sb.AppendLine("INSERT INTO ShopToutDetail ( ShopToutGoodsID , ColorID , Long ");
                        sb.AppendFormat("                             {0} ) \n", strSizeFields);
                        sb.AppendLine("SELECT ShopToutGoodsID , ColorID , Long");
                        sb.AppendFormat("                             {0}  \n", strSizeFields);
                        sb.AppendLine("        FROM    " + strTmpShopToutDetail);

                        // AccountingList rows are deleted before their Accounting parents, because
                        // they are located by joining to Accounting on ModuleID and BillID. The
                        // reinserted list rows keep the uploaded AccountingID values, and NULL
                        // Price or Amount values are stored as 0.
                        sb.AppendLine("DELETE AccountingList");
                        sb.AppendLine("FROM AccountingList a");
                        sb.AppendLine("INNER JOIN Accounting b ON b.AccountingID = a.AccountingID");
                        sb.AppendLine("WHERE b.ModuleID='ShopTout' AND b.BillID=@ShopToutID");


                        sb.AppendLine("INSERT  INTO AccountingList ( AccountingID,Goods_No,Price,Quantity,Amount)");
                        sb.AppendLine("        SELECT  AccountingID,Goods_No,ISNULL(Price,0),Quantity,ISNULL(Amount,0)");
                        sb.AppendLine("        FROM    " + strTmpAccountingList);

                        // Accounting rows are rewritten with ModuleID set to 'ShopTout' and BillID
                        // set to @ShopToutID, whatever values the uploaded rows held.
                        sb.AppendLine("DELETE FROM Accounting WHERE ModuleID='ShopTout' AND BillID=@ShopToutID");


                        sb.AppendLine("INSERT  INTO Accounting ( AccountingID,ModuleID,BillID,AccountingType,RegistrationID,PriceType)");
                        sb.AppendLine("        SELECT  AccountingID,'ShopTout' , @ShopToutID,AccountingType,RegistrationID,PriceType");
                        sb.AppendLine("        FROM    " + strTmpAccounting);

                        // The address row is replaced. Its key is always @ShopToutID, whatever
                        // ShopLoadOutID the uploaded row had.
                        sb.AppendLine("DELETE FROM [ShopLoadOutAddress]");
                        sb.AppendLine("WHERE ShopLoadOutID = @ShopToutID");

                        sb.AppendLine("INSERT INTO ShopLoadOutAddress ( ShopLoadOutID, Consignee, ConsigneeAddress,");
                        sb.AppendLine("                                 PostCode, Mobile, TransportCompany,");
                        sb.AppendLine("                                 PaymentMode, TransportNo,ContactionMode )");
                        sb.AppendLine("SELECT @ShopToutID, Consignee, ConsigneeAddress,");
                        sb.AppendLine("                                 PostCode, Mobile, TransportCompany,");
                        sb.AppendLine("                                 PaymentMode, TransportNo,ContactionMode");
                        sb.AppendFormat("FROM [{0}]\n", strTmpShopLoadOutAddress);
                    }
                    else
                    {
                        // A new bill number is generated from the prefix argument 'Y' and the
                        // sending shop. From here on, shopToutID holds the value returned to the
                        // caller and bound as @ShopToutID.
                        shopToutID = Generic.GetNewBillNo("Y", "ShopTout", "ShopToutID", toutShop);
                        //主档
                        sb.Length = 0;
                        // Create mode inserts the header with Input_Date set to the server time.
                        // Posted, PostUser and the modify columns are not part of this insert.
                        sb.AppendLine("INSERT INTO ShopTout ( ShopToutID, ShopApplyOutID, TinShop, ToutShop, Tout_Date, LoadOutMode, LoadInMode,");
                        sb.AppendLine("                      Operator, remark, Manual_ID,Input_Date");
                        if (hasBuisnessMan)
                            sb.AppendLine("        , BuisnessManID ");
                        sb.AppendLine("                , AddressID )");
                        sb.AppendLine("        SELECT  @ShopToutID, ShopApplyOutID, TinShop, ToutShop, Tout_Date, LoadOutMode, LoadInMode,");
                        sb.AppendLine("                Operator, remark, Manual_ID,GETDATE()");
                        if (hasBuisnessMan)
                            sb.AppendLine("        , BuisnessManID ");
                        sb.AppendLine("       , AddressID FROM    " + strTmpShopTout);


                        sb.AppendLine("");
                        //生成明细和子项ID相对应，并保存对应的数据到临时表
                        sb.AppendLine("SELECT  ShopToutGoodsID AS OldShopToutGoodsID ,");
                        sb.AppendFormat("        @ShopToutID + RIGHT('0000000000'+ CAST(ROW_NUMBER() OVER ( ORDER BY CAST(RIGHT(ShopToutGoodsID,{0}) AS INT) ) AS VARCHAR(10)) , {0}) AS NewShopToutGoodsID \n",
                            idWidth);
                        sb.AppendLine("INTO    " + tempTableName);
                        sb.AppendLine("FROM    " + strTmpShopToutGoods);


                        sb.AppendLine("");
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopToutGoodsID = b.NewShopToutGoodsID,ShopToutID = @ShopToutID ");
                        sb.AppendFormat("FROM {0} a \n", strTmpShopToutGoods);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopToutGoodsID = b.OldShopToutGoodsID \n", tempTableName);

                        sb.AppendLine("");
                        sb.AppendLine("UPDATE a");
                        sb.AppendLine("SET ShopToutGoodsID = b.NewShopToutGoodsID");
                        sb.AppendFormat("FROM {0} a \n", strTmpShopToutDetail);
                        sb.AppendFormat("       INNER JOIN {0} b ON a.ShopToutGoodsID = b.OldShopToutGoodsID \n", tempTableName);

                        sb.AppendLine("");
                        sb.AppendLine("INSERT  INTO ShopToutGoods ( ShopToutGoodsID, ShopToutID, Goods_No, Grade,");
                        sb.AppendLine("                            Quantity, UnitPrice, BalancePrice, InPrice,Discount,LoadOutDiscount, Explain");
                        sb.AppendLine("                           )");
                        sb.AppendLine("        SELECT  ShopToutGoodsID, @ShopToutID, Goods_No, Grade,");
                        sb.AppendLine("                Quantity, UnitPrice, BalancePrice, InPrice,Discount,LoadOutDiscount, Explain");
                        sb.AppendLine("        FROM    " + strTmpShopToutGoods);

                        //尺码子表
                        sb.AppendLine("");
                        sb.AppendLine("INSERT INTO ShopToutDetail ( ShopToutGoodsID , ColorID , Long ");
                        sb.AppendFormat("                             {0} ) \n", strSizeFields);
                        sb.AppendLine("SELECT ShopToutGoodsID , ColorID , Long");
                        sb.AppendFormat("                             {0}  \n", strSizeFields);
                        sb.AppendLine("        FROM    " + strTmpShopToutDetail);

                        //附加的资料

                        sb.AppendLine("INSERT INTO ShopLoadOutAddress ( ShopLoadOutID, Consignee, ConsigneeAddress,");
                        sb.AppendLine("                                 PostCode, Mobile, TransportCompany,");
                        sb.AppendLine("                                 PaymentMode, TransportNo,ContactionMode )");
                        sb.AppendLine("SELECT @ShopToutID, Consignee, ConsigneeAddress,");
                        sb.AppendLine("                                 PostCode, Mobile, TransportCompany,");
                        sb.AppendLine("                                 PaymentMode, TransportNo,ContactionMode");
                        sb.AppendFormat("FROM [{0}]\n", strTmpShopLoadOutAddress);

                        sb.AppendLine("INSERT  INTO Accounting ( AccountingID,ModuleID,BillID,AccountingType,RegistrationID,PriceType)");
                        sb.AppendLine("        SELECT  AccountingID,'ShopTout' , @ShopToutID,AccountingType,RegistrationID,PriceType");
                        sb.AppendLine("        FROM    " + strTmpAccounting);

                        sb.AppendLine("");
                        sb.AppendLine("INSERT  INTO AccountingList ( AccountingID,Goods_No,Price,Quantity,Amount)");
                        sb.AppendLine("        SELECT  AccountingID,Goods_No,ISNULL(Price,0),Quantity,ISNULL(Amount,0)");
                        sb.AppendLine("        FROM    " + strTmpAccountingList);
                    }


                    // Both branches end here as one batch with two parameters, and only the modify
                    // branch references @userNo. The whole batch runs as one command inside trans,
                    // so an error raised by any statement surfaces here and leads to the rollback
                    // below.
                    comm = db.GetSqlStringCommand(sb.ToString());
                    db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                    db.AddInParameter(comm, "userNo", DbType.AnsiString, userNo);
                    comm.Connection = conn;
                    comm.Transaction = trans;
                    comm.ExecuteNonQuery();

                    // Goods labels are saved only when the DataSet carries a GoodsLabel table.
                    // They are written in the same transaction under the label-bill name for
                    // transfer-out bills, with isModify passed on.
                    if (dsShopTout.Tables.Contains("GoodsLabel"))
                    {
                        if (dsShopTout.Tables["GoodsLabel"].Rows.Count > 0)
                        {
                        }

                        string labelBillName = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopToutLabelBill);
                        GoodsLabel.SaveGoodsLabelForBill(db, conn, trans, labelBillName, shopToutID, dsShopTout.Tables["GoodsLabel"], isModify);
                    }

                    // trans is set to null right after Commit, so the catch block does not try to
                    // roll back a committed transaction.
                    trans.Commit();
                    trans = null;
                }
                catch (Exception ex)
                {
                    if (trans != null) trans.Rollback();
                    trans = null;
                    throw ex;
                }
            }
            return shopToutID;
        }

        /// <summary>
        /// Unpaged find: pageIndex 0 makes FindByPageIndex return every matching bill, ordered by
        /// Tout_Date descending and then ShopToutID ascending.
        /// </summary>
        public static DataSet Find(DataSet dsFindCondition)
        {
            return FindByPageIndex(dsFindCondition, 0, 0);
        }
        /// <summary>
        /// 查询查询条件表为条件对此据行统汇计据(修改Quantity)
        /// </summary>
        /// <param name="dtFindCondition">查询条件表</param>
        /// <param name="findTable">需要更新统计数量的查询结果临时表名</param>
        protected static void CalcFindBillInformation(Database db, DbConnection conn, DataTable dtFindCondition, string findTable, string conditionGoodsTable)
        {
            // Fills the Quantity column of the staged find table findTable. Without a goods filter
            // (IsSearchByGoods 0, or neither a goods list nor a Goods_No value), the shared
            // UpdateBillQuantity helper is used. With a filter, only matching goods rows are
            // summed, so the quantity shown is that of the searched goods. Example: a bill with
            // goods X qty 5 and Y qty 3, searched for X, shows 5 instead of 8.
            DbCommand comm = null;
            StringBuilder sb = new StringBuilder();
            int isSearchByGoods = 0;
            DataGenerateSQL.GetValue(dtFindCondition, "IsSearchByGoods", ref isSearchByGoods);
            string Goods_no = "";
            DataGenerateSQL.GetValue(dtFindCondition, "Goods_No", ref Goods_no);

            if (isSearchByGoods == 0 || (string.IsNullOrEmpty(conditionGoodsTable) && string.IsNullOrWhiteSpace(Goods_no)))
            {
                Generic.UpdateBillQuantity(db, conn, findTable, "ShopTOutGoods", "ShopToutID", findTable);
            }
            else
            {
                sb.Length = 0;
                sb.AppendLine(" UPDATE A SET  Quantity = B.Quantity");
                sb.AppendLine(" FROM [" + findTable + "] A");
                // Only bills with at least one matching goods row are updated. All others keep the
                // Quantity 0 they were staged with in GetFindSQL.
                sb.AppendLine("        INNER JOIN ( SELECT A.ShopToutID, SUM( ISNULL(B.Quantity,0)) As Quantity");
                sb.AppendLine("                     FROM [" + findTable + "] A");
                sb.AppendLine("                        INNER JOIN ShopTOutGoods B ON A.ShopToutID = B.ShopToutID");
                sb.AppendLine("                     WHERE 1=1");

                if (!string.IsNullOrWhiteSpace(conditionGoodsTable))
                {
                    // conditionGoodsTable holds the uploaded condition rows. Only rows with ID
                    // 'M_G_Goods_No' act as the goods list, so several such rows match any of
                    // their goods numbers.
                    sb.AppendLine("              AND EXISTS( SELECT 1 FROM [" + conditionGoodsTable + "] D");
                    sb.AppendLine("                  WHERE ID = 'M_G_Goods_No' AND B.Goods_No = D.Data )");
                }
                if (!string.IsNullOrWhiteSpace(Goods_no))
                {
                    // The single Goods_No filter here is an exact match; it is appended without a
                    // line break, and the GROUP BY line that follows starts with spaces.
                    sb.Append("               AND B.Goods_No = @Goods_No");
                }
                sb.AppendLine("                     GROUP BY A.ShopToutID");
                sb.AppendLine("         ) B ON A.ShopToutID = B.ShopToutID");

                comm = db.GetSqlStringCommand(sb.ToString());
                // @Goods_No is bound whether or not the Goods_No clause was appended.
                db.AddInParameter(comm, "Goods_No", DbType.AnsiString, Goods_no);
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        ///  取查询条件及涉及查询主书主表临时表名
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="dtFindCondition"></param>
        /// <param name="conditionString">出条件语句(Where开始)</param>
        /// <param name="conditionGoodsTable">涉及商品条件表名称</param>
        /// <returns></returns>
        protected static ParameterList GetFindCondition(Database db, DbConnection conn, DataTable dtFindCondition, out string conditionString, out string conditionGoodsTable)
        {
            // Translates condition rows (ID, DATA and an optional CompareType) into an AND-clause
            // string and a ParameterList. The clauses assume a query with aliases a, b, ct, tos,
            // ro, rp and bm. Text fields use LIKE '%value%' unless CompareType is 1, which
            // switches to equality on the raw value. A null table gives an empty string and no
            // parameters.
            conditionString = string.Empty;
            conditionGoodsTable = string.Empty;
            ParameterList parameters = new ParameterList();

            if (dtFindCondition == null) return parameters;
            string userNo = "";
            string custRightTable = "RightCust";
            StringBuilder sb = new StringBuilder();
            System.Data.DataRow[] rows;
            System.Data.DataRow[] rows2;
            // Only the first __UserNo and IsEditRight rows count. IsEditRight greater than 0 makes
            // the rights clause use RightCustEdit instead of RightCust. A non-numeric IsEditRight
            // value makes Convert.ToInt32 throw.
            rows = dtFindCondition.Select("ID = '__UserNo'");
            rows2 = dtFindCondition.Select("ID = 'IsEditRight'"); //客户编辑权限标记

            if (rows.Length != 0)
            {
                userNo = rows[0]["Data"].ToString();
            }
            if (rows2.Length != 0)
            {
                if (Convert.ToInt32(rows2[0]["Data"].ToString()) > 0)
                {
                    custRightTable = "RightCustEdit"; //有编辑权限
                }
            }

            string tempTableName = Generic.GetTempTableName();
            bool existsConditionGoodsTable = false;

            List<string> columnNames = new List<string>();

            // IndexOf returns -1 when the column is missing. The check requires an index above 0,
            // so CompareType is read only when that column is not the first one.
            int compareTypeIndex = dtFindCondition.Columns.IndexOf("CompareType");
            foreach (DataRow rowFind in dtFindCondition.Rows)
            {
                string columnName = rowFind["ID"].ToString().ToLower();
                object value = rowFind["DATA"];
                string compareString = "LIKE";
                // Example: DATA 'AB1' gives LIKE with '%AB1%' by default, and = with 'AB1' when
                // CompareType is 1.
                string compareValue = "%" + value.ToString() + "%";
                if (compareTypeIndex > 0)
                {
                    int compareType = Torvoza.Core.ConvertService.ConvertToInt(rowFind["CompareType"]);
                    if (compareType == 1)
                    {
                        compareString = "=";
                        compareValue = value.ToString();
                    }
                }

                switch (columnName)
                {
                    case "__userno":
                        // The rights clause accepts a bill when the user has a row for its
                        // ToutShop, or a row whose Customer_ID is the literal '全部', which matches
                        // every shop. The (string) cast throws when DATA is not a string, for
                        // example DBNull.
                        if (!string.IsNullOrEmpty((string)value))
                        {
                            sb.AppendFormat("   AND EXISTS (SELECT 1 FROM [{0}] rct WHERE (a.ToutShop = rct.Customer_ID OR rct.Customer_ID = '全部') AND rct.UserNo = @userNo)", custRightTable);
                            parameters.Add("userNo", DbType.AnsiString, value.ToString());
                        }
                        break;
                    case "shoptoutid":
                        sb.AppendFormat(" AND a.ShopToutID {0} @ShopToutID", compareString);
                        parameters.Add("ShopToutID", DbType.AnsiString, compareValue);
                        break;
                    case "shopapplyoutid":
                        sb.AppendFormat(" AND a.ShopApplyOutID {0} @ShopApplyOutID", compareString);
                        parameters.Add("ShopApplyOutID", DbType.AnsiString, compareValue);
                        break;
                    case "manual_id":
                        sb.AppendFormat(" AND a.Manual_ID {0} @Manual_ID", compareString);
                        parameters.Add("Manual_ID", DbType.AnsiString, compareValue);
                        break;
                    // Posted and Flag are compared as integers and are not affected by
                    // CompareType. Flag treats NULL in the bill as 0.
                    case "posted":
                        sb.AppendLine(" AND a.Posted = @Posted");
                        parameters.Add("Posted", DbType.Int32, value);
                        break;
                    case "tinshop":
                        sb.AppendFormat(" AND a.TinShop {0} @TinShop", compareString);
                        parameters.Add("TinShop", DbType.AnsiString, compareValue);
                        break;
                    case "tinshopabv":
                        sb.AppendFormat(" AND ct.Abbrev {0} @TinShopAbv", compareString);
                        parameters.Add("TinShopAbv", DbType.AnsiString, compareValue);
                        break;
                    case "tinshopname":
                        sb.AppendFormat(" AND ct.Customer_Na {0} @TinShopName", compareString);
                        parameters.Add("TinShopName", DbType.AnsiString, compareValue);
                        break;
                    case "toutshop":
                        sb.AppendFormat(" AND a.TOutShop {0} @TOutShop", compareString);
                        parameters.Add("TOutShop", DbType.AnsiString, compareValue);
                        break;
                    case "toutshopabv":
                        sb.AppendFormat(" AND tos.Abbrev {0} @TOutShopAbv", compareString);
                        parameters.Add("TOutShopAbv", DbType.AnsiString, compareValue);
                        break;
                    case "toutshopname":
                        sb.AppendFormat(" AND tos.Customer_Na {0} @TOutShopName", compareString);
                        parameters.Add("TOutShopName", DbType.AnsiString, compareValue);
                        break;
                    case "goods_no":
                        sb.AppendFormat(" AND EXISTS (SELECT Goods_No FROM ShopToutGoods WHERE ShopToutID = a.ShopToutID AND Goods_No {0} @Goods_No)", compareString);
                        parameters.Add("Goods_No", DbType.AnsiString, compareValue);
                        break;
                    // Begin dates are inclusive. The input and posted end dates go through
                    // AppendDateMaxMillisecond and are compared with <=. The bill end date is
                    // compared with < the start of the following day, so an end value at any time
                    // on day D includes all of D.
                    case "inputdatebegin":
                        sb.AppendLine(" AND a.Input_Date >= @InputDateBegin");
                        parameters.Add("InputDateBegin", DbType.Date, DataConvert.ToDateTime(value));
                        break;
                    case "inputdateend":
                        sb.AppendLine(" AND a.Input_Date <= @InputDateEnd");
                        parameters.Add("InputDateEnd", DbType.AnsiString, Commons.AppendDateMaxMillisecond(value));
                        break;
                    case "billdatebegin":
                        sb.AppendLine(" AND a.Tout_Date >= @BillDateBegin");
                        parameters.Add("BillDateBegin", DbType.Date, DataConvert.ToDateTime(value));
                        break;
                    case "billdateend":
                        sb.AppendLine(" AND a.Tout_Date < @BillDateEnd");
                        parameters.Add("BillDateEnd", DbType.Date, DataConvert.ToDateTime(value).AddDays(1).Date);
                        break;
                    case "posteddatebegin":
                        sb.AppendLine(" AND a.PostedDate >= @PostedDateBegin");
                        parameters.Add("PostedDateBegin", DbType.Date, DataConvert.ToDateTime(value));
                        break;
                    case "posteddateend":
                        sb.AppendLine(" AND a.PostedDate <= @PostDateEnd");
                        parameters.Add("PostDateEnd", DbType.AnsiString, Commons.AppendDateMaxMillisecond(value));
                        break;
                    case "operator":
                        sb.AppendFormat(" AND a.Operator {0} @Operator", compareString);
                        parameters.Add("Operator", DbType.AnsiString, compareValue);
                        break;
                    case "operatorname":
                        sb.AppendFormat(" AND ro.UserName {0} @OperatorName", compareString);
                        parameters.Add("OperatorName", DbType.AnsiString, compareValue);
                        break;
                    case "postuser":
                        sb.AppendFormat(" AND a.PostUser {0} @PostUser", compareString);
                        parameters.Add("PostUser", DbType.AnsiString, compareValue);
                        break;
                    case "postusername":
                        sb.AppendFormat(" AND rp.UserName {0} @PostUserName", compareString);
                        parameters.Add("PostUserName", DbType.AnsiString, compareValue);
                        break;
                    case "buisnessmanid":
                        sb.AppendFormat(" AND a.BuisnessManID {0} @BuisnessManID", compareString);
                        parameters.Add("BuisnessManID", DbType.AnsiString, compareValue);
                        break;
                    case "buisnessmanname":
                        sb.AppendFormat(" AND bm.Name {0} @BuisnessManName", compareString);
                        parameters.Add("BuisnessManName", DbType.AnsiString, compareValue);
                        break;
                    case "flag":
                        sb.AppendLine(" AND ISNULL(a.Flag,0) = @Flag");
                        parameters.Add("Flag", DbType.Int32, value);
                        break;
                    // Repeated M_ rows add their EXISTS clause only once, because columnNames
                    // records the IDs already handled. The clause then matches any DATA value
                    // among all rows with that ID, which gives OR within one list and AND across
                    // different lists.
                    case "m_c_outcustomer_id":
                        if (!columnNames.Contains(columnName))
                        {
                            existsConditionGoodsTable = true;
                            sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + tempTableName + "] WHERE ID = 'M_C_OutCustomer_ID' AND DATA = a.ToutShop)");
                        }
                        break;
                    case "m_c_incustomer_id":
                        if (!columnNames.Contains(columnName))
                        {
                            existsConditionGoodsTable = true;
                            sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + tempTableName + "] WHERE ID = 'M_C_InCustomer_ID' AND DATA = a.TinShop)");
                        }
                        break;
                    case "m_g_goods_no":
                        if (!columnNames.Contains(columnName))
                        {
                            existsConditionGoodsTable = true;
                            // Only the goods list hands the table name back through
                            // conditionGoodsTable, for use in the quantity calculation. Its clause
                            // refers to alias b, so the outer query must join goods rows as b.
                            conditionGoodsTable = tempTableName;
                            sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + tempTableName + "] WHERE ID = 'M_G_Goods_No' AND DATA = b.Goods_No)");
                        }
                        break;
                }

                if (!columnNames.Contains(columnName)) columnNames.Add(columnName);
            }


            // The condition rows are uploaded under the name already written into the clauses, and
            // only when a list condition appeared.
            if (existsConditionGoodsTable)
            {
                //转换成临时表为了EXISTS的B.Goods_No子查询是尽量少的索引量(如果损在AND B.Goods_No = 的'M_G_Goods_no'N条连 Exists结果可能N条)
                Torvoza.Core.DatabaseService.DataTableToSqlTmpTable(tempTableName, db, conn, dtFindCondition);
            }
            conditionString = sb.ToString();
            return parameters;
        }

        /// <summary>
        /// 查询单据列表
        /// </summary>
        public static DataSet FindByPageIndex(DataSet dsFindCondition, int pageIndex, int pageSize)
        {
            // Returns one page of matching bills as table ShopTout. pageIndex 0 returns all rows.
            // Otherwise rows are numbered by Tout_Date descending then ShopToutID ascending, and
            // the page keeps RowNumber greater than pageSize*(pageIndex-1) and up to
            // pageSize*pageIndex. Example: pageIndex 3 with pageSize 20 gives PageBegin 40 and
            // PageEnd 60, which is rows 41 to 60.
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = null;
            string sqlstr = "";
            DataSet ds = null;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                if (pageIndex == 0)
                {
                    // GetFindSQL stages the matching bills and replaces comm with a fresh command
                    // that has no parameters. The command's text is set below, after the ORDER BY
                    // or the paging wrapper has been added.
                    sqlstr = GetFindSQL(dsFindCondition, db, conn, ref comm);
                    sqlstr += "ORDER BY a.Tout_Date DESC,a.ShopToutID ASC";
                }
                else
                {
                    sb.Length = 0;
                    sb.AppendLine("SELECT *");
                    sb.AppendLine("FROM (");
                    // The staged SELECT carries a RowNumber column when isPage is true, and the
                    // outer query filters on it.
                    sb.AppendLine("      " + GetFindSQL(dsFindCondition, db, conn, ref comm, true));
                    sb.AppendLine("     ) A");
                    sb.AppendLine("WHERE RowNumber > @PageBegin AND RowNumber <= @PageEnd");


                    sqlstr = sb.ToString();


                }
                comm.CommandText = sqlstr;
                // PageBegin and PageEnd are bound in both branches, but only the paged SQL refers
                // to them.
                db.AddInParameter(comm, "PageBegin", DbType.Int32, pageSize * (pageIndex - 1));
                db.AddInParameter(comm, "PageEnd", DbType.Int32, pageSize * (pageIndex));
                ds = db.ExecuteDataSet(comm);
                ds.Tables[0].TableName = "ShopTout";
            }
            // RowNumber exists only for paging. It is removed so both paths return the same
            // columns.
            if (ds.Tables[0].Columns.Contains("RowNumber")) ds.Tables[0].Columns.Remove("RowNumber");
            return ds;
        }

        /// <summary>
        /// 查询单据数量
        /// </summary>
        public static int FindCount(DataSet dsFindCondition)
        {
            // Counts the bills FindByPageIndex would return by wrapping the staged SELECT in
            // COUNT(1). It repeats the staging work, so every call creates a new staging table on
            // its connection.
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = null;
            string sqlstr = string.Empty;
            int count = 0;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string countSql = "SELECT COUNT(1) FROM (" + GetFindSQL(dsFindCondition, db, conn, ref comm) + ") A ";
                comm.CommandText = countSql;
                comm.Connection = conn;
                // COUNT(1) returns an int scalar, which the (int) cast unboxes.
                count = (int)comm.ExecuteScalar();
            }
            return count;
        }

        /// <summary>
        /// 先过滤出可显示的单据主书
        /// 再根据单据
        /// </summary>
        private static string GetFindSQL(DataSet dsFindCondition, Database db, DbConnection conn, ref DbCommand comm, bool isPage = false)
        {
            // Runs a filtered SELECT DISTINCT ... INTO a new table on conn and fills its Quantity
            // through CalcFindBillInformation. It returns 'SELECT * FROM <table> a', with a
            // RowNumber column when isPage is true. comm comes back as a new command without
            // parameters, because the returned text reads only the staged table. Both callers run
            // that text on the same conn.
            string conditionGoodsTable = string.Empty;
            string userNo = "";
            string custRightTable = "RightCust";
            List<string> columnNames = new List<string>();

            StringBuilder sb = new StringBuilder();

            DataTable dtFindCondition = dsFindCondition.Tables[0];
            // The whole condition table is uploaded first. The M_ list clauses below refer to it
            // by this name.
            string conditionTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables[0]);
            string relativeTempTable = DatabaseService.NewTempTableName();

            DataRow[] rows2;

            System.Data.DataRow[] rows;
            rows = dtFindCondition.Select("ID = '__UserNo'");
            rows2 = dtFindCondition.Select("ID = 'IsEditRight'"); //客户编辑权限标记

            if (rows.Length != 0)
            {
                userNo = rows[0]["Data"].ToString();
            }
            if (rows2.Length != 0)
            {
                if (Convert.ToInt32(rows2[0]["Data"].ToString()) > 0)
                {
                }
            }

            string sizeQuantityFieldType = Torvoza.Common.Dal.Commons.GetQuantityFieldType();
            sb.Clear();
            sb.Length = 0;
            // DISTINCT collapses the one row per goods row produced by the join with ShopToutGoods
            // b. That join exists so goods filters can test b.Goods_No, and because it is INNER,
            // bills without goods rows never appear in the results. Quantity starts as 0 cast to
            // the configured quantity type, and Remark is cut to 200 characters.
            sb.AppendLine("SELECT DISTINCT a.ShopToutID,a.ShopApplyOutID, a.Tout_Date, a.Manual_ID, a.Posted, a.TinShop, ");
            sb.AppendLine("       ct.Abbrev AS TinShopAbbrev, a.ToutShop, tos.Abbrev AS ToutShopAbbrev,");
            sb.AppendLine("       a.BuisnessManID, bm.Name AS BuisnessManName, ISNULL(a.Flag,0) As Flag, ");
            sb.AppendLine("       CAST(0 AS " + sizeQuantityFieldType + ") AS Quantity, CAST(A.Remark AS VARCHAR(200)) AS Remark,");
            sb.AppendLine("       a.Operator,ro.UserName As OperatorName, a.PostUser, rp.UserName As PostUserName");
            sb.AppendLine(" INTO " + relativeTempTable);
            sb.AppendLine("FROM ShopTout a");
            sb.AppendLine("     INNER JOIN [ShopToutGoods] b ON a.ShopToutID = b.ShopToutID");
            // TinShop uses an INNER JOIN, so a bill whose TinShop has no Customer row is excluded
            // from the results. ToutShop uses a LEFT JOIN.
            sb.AppendLine("     INNER JOIN [Customer] ct ON ct.Customer_ID = a.TinShop");
            sb.AppendLine("     LEFT  JOIN [Customer] tos ON tos.Customer_ID = a.ToutShop");
            sb.AppendLine("     LEFT  JOIN [RIGHT] ro ON ro.UserNO = a.Operator");
            sb.AppendLine("     LEFT  JOIN [RIGHT] rp ON rp.UserNO = a.PostUser");

            sb.AppendLine("     LEFT  JOIN [BuisnessMan] bm ON a.BuisnessManID = bm.BuisnessManID");
            sb.AppendLine("WHERE 1 = 1");

            comm = db.GetSqlStringCommand(sb.ToString());

            if (dsFindCondition != null)
            {
                foreach (DataRow rowFind in dsFindCondition.Tables[0].Rows)
                {
                    string columnName = rowFind["ID"].ToString().ToLower();
                    object value = rowFind["DATA"];
                    int compareType = 0;
                    if (dsFindCondition.Tables[0].Columns.Contains("CompareType"))
                        compareType = Torvoza.Core.ConvertService.ConvertToInt(rowFind["CompareType"]);
                    string valueString = Torvoza.Core.ConvertService.ConvertToString(value);
                    string compareString = "LIKE";
                    // Unlike GetFindCondition, CompareType is read whenever the column exists.
                    // valueString is the text form of DATA, with % added on both sides only for
                    // LIKE.
                    if (compareType == 1)
                    {
                        compareString = "=";
                    }
                    else
                    {
                        valueString = '%' + valueString + '%';
                    }

                    switch (columnName)
                    {
                        case "__userno":
                            if (!string.IsNullOrEmpty((string)value))
                            {
                                sb.AppendFormat("   AND EXISTS (SELECT 1 FROM [{0}] rct WHERE (a.ToutShop = rct.Customer_ID OR rct.Customer_ID = '全部') AND rct.UserNo = @userNo)", custRightTable);
                                db.AddInParameter(comm, "userNo", DbType.AnsiString, value.ToString());
                            }
                            break;
                        case "shoptoutid":
                            sb.AppendFormat(" AND a.ShopToutID {0} @ShopToutID", compareString);
                            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, valueString);
                            break;
                        case "shopapplyoutid":
                            sb.AppendFormat(" AND a.ShopApplyOutID {0} @ShopApplyOutID", compareString);
                            db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, valueString);
                            break;
                        case "manual_id":
                            sb.AppendFormat(" AND a.Manual_ID {0} @Manual_ID", compareString);
                            db.AddInParameter(comm, "Manual_ID", DbType.AnsiString, valueString);
                            break;
                        case "posted":
                            sb.AppendLine(" AND a.Posted = @Posted");
                            db.AddInParameter(comm, "Posted", DbType.Int32, value);
                            break;
                        // Shop, goods and salesman IDs ignore CompareType and bind the raw DATA.
                        // They use LIKE only when the value already contains %, and equality
                        // otherwise. Example: 'S0%' matches every ID starting with S0, while 'S01'
                        // matches only that exact value.
                        case "tinshop":
                            if (value.ToString().Contains("%"))
                            {
                                sb.AppendLine("        AND a.TinShop LIKE @TinShop");
                                db.AddInParameter(comm, "TinShop", DbType.AnsiString, value);
                            }
                            else
                            {
                                sb.AppendLine("        AND a.TinShop = @TinShop");
                                db.AddInParameter(comm, "TinShop", DbType.AnsiString, value);
                            }
                            break;
                        case "tinshopabv":
                            sb.AppendFormat(" AND ct.Abbrev {0} @TinShopAbv", compareString);
                            db.AddInParameter(comm, "TinShopAbv", DbType.AnsiString, valueString);
                            break;
                        case "tinshopname":
                            sb.AppendFormat(" AND ct.Customer_Na {0} @TinShopName", compareString);
                            db.AddInParameter(comm, "TinShopName", DbType.AnsiString, valueString);
                            break;
                        case "toutshop":
                            if (value.ToString().Contains("%"))
                            {
                                sb.AppendLine("        AND a.TOutShop LIKE @TOutShop");
                                db.AddInParameter(comm, "TOutShop", DbType.AnsiString, value);
                            }
                            else
                            {
                                sb.AppendLine("        AND a.TOutShop = @TOutShop");
                                db.AddInParameter(comm, "TOutShop", DbType.AnsiString, value);
                            }
                            break;
                        case "toutshopabv":
                            sb.AppendFormat(" AND tos.Abbrev {0} @TOutShopAbv", compareString);
                            db.AddInParameter(comm, "TOutShopAbv", DbType.AnsiString, valueString);
                            break;
                        case "toutshopname":
                            sb.AppendFormat(" AND tos.Customer_Na {0} @TOutShopName", compareString);
                            db.AddInParameter(comm, "TOutShopName", DbType.AnsiString, valueString);
                            break;
                        case "goods_no":
                            if (value.ToString().Contains("%"))
                            {
                                sb.AppendLine(" AND b.Goods_No LIKE @Goods_No");
                                db.AddInParameter(comm, "Goods_No", DbType.AnsiString, value);
                            }
                            else
                            {
                                sb.AppendLine(" AND b.Goods_No = @Goods_No");
                                db.AddInParameter(comm, "Goods_No", DbType.AnsiString, value);
                            }
                            break;
                        case "inputdatebegin":
                            sb.AppendLine(" AND a.Input_Date >= @InputDateBegin");
                            db.AddInParameter(comm, "InputDateBegin", DbType.Date, DataConvert.ToDateTime(value));
                            break;
                        // End dates are compared with < midnight after the given day, so an end
                        // value at any time on day D still includes the whole of D.
                        case "inputdateend":
                            sb.AppendLine(" AND a.Input_Date < @InputDateEnd");
                            db.AddInParameter(comm, "InputDateEnd", DbType.Date, DataConvert.ToDateTime(value).AddDays(1).Date);
                            break;
                        case "billdatebegin":
                            sb.AppendLine(" AND a.Tout_Date >= @BillDateBegin");
                            db.AddInParameter(comm, "BillDateBegin", DbType.Date, DataConvert.ToDateTime(value));
                            break;
                        case "billdateend":
                            sb.AppendLine(" AND a.Tout_Date < @BillDateEnd");
                            db.AddInParameter(comm, "BillDateEnd", DbType.Date, DataConvert.ToDateTime(value).AddDays(1).Date);
                            break;
                        case "posteddatebegin":
                            sb.AppendLine(" AND a.PostedDate >= @PostedDateBegin");
                            db.AddInParameter(comm, "PostedDateBegin", DbType.Date, DataConvert.ToDateTime(value));
                            break;
                        case "posteddateend":
                            sb.AppendLine(" AND a.PostedDate < @PostDateEnd");
                            db.AddInParameter(comm, "PostDateEnd", DbType.Date, DataConvert.ToDateTime(value).AddDays(1).Date);
                            break;

                        case "operator":
                            sb.AppendFormat(" AND a.Operator {0} @Operator", compareString);
                            db.AddInParameter(comm, "operator", DbType.AnsiString, valueString);
                            break;
                        case "operatorname":
                            sb.AppendFormat(" AND ro.UserName {0} @OperatorName", compareString);
                            db.AddInParameter(comm, "OperatorName", DbType.AnsiString, valueString);
                            break;
                        case "postuser":
                            sb.AppendFormat(" AND a.PostUser {0} @PostUser", compareString);
                            db.AddInParameter(comm, "PostUser", DbType.AnsiString, valueString);
                            break;
                        case "postusername":
                            sb.AppendFormat(" AND rp.UserName {0} @PostUserName", compareString);
                            db.AddInParameter(comm, "PostUserName", DbType.AnsiString, valueString);
                            break;

                        case "buisnessmanid":
                            if (value.ToString().Contains("%"))
                            {
                                sb.AppendLine("        AND a.BuisnessManID LIKE @BuisnessManID");
                                db.AddInParameter(comm, "BuisnessManID", DbType.AnsiString, value);
                            }
                            else
                            {
                                sb.AppendLine("        AND a.BuisnessManID = @BuisnessManID");
                                db.AddInParameter(comm, "BuisnessManID", DbType.AnsiString, value);
                            }
                            break;
                        case "buisnessmanname":
                            sb.AppendFormat(" AND bm.Name {0} @BuisnessManName", compareString);
                            db.AddInParameter(comm, "BuisnessManName", DbType.AnsiString, valueString);
                            break;
                        // Flag is bound as a Boolean converted from DATA, and NULL in the bill
                        // counts as 0.
                        case "flag":
                            sb.AppendLine(" AND ISNULL(a.Flag,0) = @Flag");
                            db.AddInParameter(comm, "Flag", DbType.Boolean, Torvoza.Core.ConvertService.ConvertToBool(value));
                            break;
                        // JiZhang is a filter only in this method, and NULL in the column counts
                        // as 0.
                        case "jizhang":
                            sb.AppendLine(" AND ISNULL(a.JiZhang,0) = @JiZhang");
                            db.AddInParameter(comm, "JiZhang", DbType.Int32, DataConvert.ToInt(value));
                            break;
                        // As in GetFindCondition, each list ID adds its EXISTS clause once and
                        // matches any DATA value for that ID. Here the lists read the condition
                        // table uploaded at the start.
                        case "m_c_outcustomer_id":
                            if (!columnNames.Contains(columnName))
                            {
                                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + conditionTableName + "] WHERE ID = 'M_C_OutCustomer_ID' AND DATA = a.ToutShop)");
                            }
                            break;
                        case "m_c_incustomer_id":
                            if (!columnNames.Contains(columnName))
                            {
                                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + conditionTableName + "] WHERE ID = 'M_C_InCustomer_ID' AND DATA = a.TinShop)");
                            }
                            break;
                        case "m_g_goods_no":
                            if (!columnNames.Contains(columnName))
                            {
                                conditionGoodsTable = conditionTableName;
                                sb.AppendLine(" AND EXISTS( SELECT 1 FROM [" + conditionTableName + "] WHERE ID = 'M_G_Goods_No' AND DATA = b.Goods_No)");
                            }
                            break;
                    }

                    if (!columnNames.Contains(columnName)) columnNames.Add(columnName);

                }
            }
            comm.CommandText = sb.ToString();
            comm.Connection = conn;
            // Executing the command creates and fills the staging table. The parameters attached
            // above are used only by this statement.
            comm.ExecuteNonQuery();

            //根据条件语句计算统计数量 
            CalcFindBillInformation(db, conn, dsFindCondition.Tables[0], relativeTempTable, conditionGoodsTable);

            sb.Clear();
            sb.AppendLine("SELECT * ");
            // RowNumber uses the same ordering as the unpaged ORDER BY in FindByPageIndex, so
            // pages follow the full list.
            if (isPage) sb.AppendLine("       , ROW_NUMBER() OVER (ORDER BY a.Tout_Date DESC,a.ShopToutID ASC) AS RowNumber");
            sb.AppendFormat("FROM {0} a ", relativeTempTable);
            // comm is handed back as a new command with no parameters. The caller sets its text
            // and may add paging parameters.
            comm = db.GetSqlStringCommand(sb.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Posts one bill in its own transaction and adds a 'channelAllocOut' AddBill task in the
        /// same transaction. The task is run through CentralAPI only after Commit, so it sees
        /// committed data. A failure there is rethrown without undoing the post, because trans is
        /// already null. Returns the posting engine's result, or 0 when the bill does not exist.
        /// </summary>
        public static int Post(string shopToutID, string userNo, bool IsUpdateShopApplyOutFlag)
        {
            int returnValue = 0;
            StringBuilder sb = new StringBuilder();
            int sizeCount = Generic.GetMaxSizeCount();

            DbTransaction trans = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                try
                {
                    trans = conn.BeginTransaction();
                    // sizeCount is read once, before the transaction starts, and passed down for a
                    // possible transfer-in bill.
                    returnValue = Post(db, conn, trans, shopToutID, userNo, IsUpdateShopApplyOutFlag, sizeCount);

                    int taskID = Task.AddTask(db, conn, trans, "channelAllocOut", shopToutID, Task.TaskType.AddBill);
                    trans.Commit();
                    trans = null;

                    if (taskID > 0)
                    {
                        CentralAPI.ExecuteTask(taskID);
                    }
                }
                catch (Exception ex)
                {
                    if (trans != null) trans.Rollback();
                    trans = null;
                    throw ex;
                }
            }
            return returnValue;
        }
        public static int Post(Database db, DbConnection conn, DbTransaction trans, string shopToutID, string userNo, bool IsUpdateShopApplyOutFlag, int sizeCount)
        {
            return Post(db, conn, trans, shopToutID, userNo, IsUpdateShopApplyOutFlag, sizeCount, string.Empty);
        }
        /// <summary>
        /// Posting steps, all on conn and trans: read the header and the order linked through the
        /// request bill, post stock through PostBill, stamp the posted date, optionally flag the
        /// request bill, update the order status, update the goods labels, build accounting, and
        /// create and post a transfer-in bill when the receiving shop's option asks for it. A
        /// missing bill returns 0 before anything changes. originalShopToutID goes to
        /// BuildAccountList, which looks it up as a ShopTin number.
        /// </summary>
        public static int Post(Database db, DbConnection conn, DbTransaction trans, string shopToutID, string userNo, bool IsUpdateShopApplyOutFlag, int sizeCount, string originalShopToutID)
        {
            int returnValue = 0;
            DbCommand comm = null;
            bool hasRecord = false;
            string ToutShop = string.Empty;
            string TinShop = string.Empty;
            string shopApplyoutID = string.Empty;
            string orderID = string.Empty;
            string sqlstr = "SELECT A.ToutShop, A.TinShop, A.ShopApplyoutID, B.OrderID FROM ShopTOut A LEFT JOIN ShopApplyOut B ON A.ShopApplyoutID = B.ShopApplyoutID WHERE A.ShopToutID = @ShopToutID ";
            comm = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            comm.Connection = conn;
            comm.Transaction = trans;
            // Only the first row is read. The reader is closed before any further command runs on
            // conn.
            IDataReader dr = comm.ExecuteReader();
            while (dr.Read())
            {
                hasRecord = true;
                ToutShop = DataConvert.ToString(dr["ToutShop"]);
                TinShop = DataConvert.ToString(dr["TinShop"]);
                shopApplyoutID = DataConvert.ToString(dr["ShopApplyoutID"]);
                orderID = DataConvert.ToString(dr["OrderID"]);
                break;
            }
            dr.Close();

            if (!hasRecord) return returnValue;
            // The option is read for the receiving shop inside the transaction. A value of '1'
            // after trimming makes posting also create a transfer-in bill.
            bool includeBuildShopLoadIn = ChannelOptionsSet.GetCustomerOptionData(db, conn, trans, TinShop, "Cust_ShopLoadOutPostBuildShopLoadIn").Trim() == "1";//审核渠道调出时创建渠道调入

            PostBill post = new PostBill(trans, PostBillType.IOStockShopTout, userNo);
            // PostBill posts the bill for the transfer-out posting type and then writes the stock
            // for it; the return value of Post is what both Post overloads pass back.
            returnValue = post.Post(shopToutID);
            post.WriteStock(shopToutID);

            Commons.UpdatePostDateByFullTimeFormat(db, conn, trans, "ShopTOut", "ShopToutID", shopToutID);
            // IsUpdateShopApplyOutFlag sets Flag = 1 on the request bill read from the header.
            if (IsUpdateShopApplyOutFlag)
            {
                sqlstr = "UPDATE ShopApplyout SET Flag = 1 WHERE ShopApplyoutID = @ShopApplyoutID";
                comm = db.GetSqlStringCommand(sqlstr);
                db.AddInParameter(comm, "ShopApplyoutID", DbType.AnsiString, shopApplyoutID);
                comm.Connection = conn;
                comm.Transaction = trans;
                comm.ExecuteNonQuery();
            }
            //更新订单状态
            if (!string.IsNullOrEmpty(orderID))
            {
                // Stored procedure pn_SetOrderStatusByShopTout runs only when the request bill is
                // linked to an order; OrderID comes from the LEFT JOIN above.
                comm = db.GetSqlStringCommand("pn_SetOrderStatusByShopTout");
                comm.CommandType = CommandType.StoredProcedure;

                db.AddInParameter(comm, "OrderID", DbType.AnsiString, orderID);

                comm.Connection = conn;
                comm.Transaction = trans;
                comm.ExecuteNonQuery();
            }

            //条码销售
            string labelBillName = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopToutLabelBill);
            // Labels bound to this bill get status LabelStatus_ForWay, their customer set to the
            // TinShop value read through GetScaleData, and position 1. These updates run before
            // BuildShopLoadIn, which copies this bill's label links to the new transfer-in bill.
            GoodsLabel.UpdateGoodsLabelStatusByBill(db, conn, trans, labelBillName, shopToutID, GoodsLabel.LabelStatus_ForWay);
            string custId_Scale = DataConvert.ToString(Generic.GetScaleData(db, trans, "ShopTout", "ShopToutID", shopToutID, "TinShop")).Trim();
            GoodsLabel.UpdateGoodsLabelCustomerByBill(db, conn, trans, labelBillName, shopToutID, custId_Scale);
            GoodsLabel.UpdateGoodsLabelPositionByBill(db, conn, trans, labelBillName, shopToutID, 1);

            // ToutShop is passed as customer_id, the customer whose option can suppress accounting
            // between shops with the same accounting customer.
            BuildAccountList(db, conn, trans, shopToutID, ToutShop, originalShopToutID);

            //审核渠道调出时创建渠道调入
            if (includeBuildShopLoadIn)
            {
                BuildShopLoadIn(db, conn, trans, shopToutID, userNo, sizeCount);
            }
            return returnValue;
        }

        /// <summary>
        /// 检查是否有核销数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="shopToutID"></param>
        /// <returns></returns>
        private static bool IsHasAccountingData(Database db, DbConnection conn, DbTransaction trans, string shopToutID)
        {
            // Returns true when any Accounting row with ModuleID 'ShopTout' belongs to the bill,
            // for example rows saved with the bill by Save. In that case BuildAccountList leaves
            // them as they are.
            bool hasData = false;
            StringBuilder sb = new StringBuilder();
            
            sb.Clear();
            sb.AppendLine("SELECT COUNT(*) FROM Accounting WHERE ModuleID='ShopTout' AND BillID=@ShopToutID");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            comm.Transaction = trans;
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            hasData = Torvoza.Core.ConvertService.ConvertToInt(db.ExecuteScalar(comm, trans)) > 0;
            return hasData;
        }

        /// <summary>
        /// Overload without an original bill, so no earlier accounting can be reused.
        /// </summary>
        public static void BuildAccountList(Database db, DbConnection conn, DbTransaction trans, string shopToutID, string customer_id)
        {
            BuildAccountList(db, conn, trans, shopToutID, customer_id, string.Empty);
        }

        /// <summary>
        /// Generates Accounting and AccountingList rows (ModuleID 'ShopTout') for a bill from the
        /// accounting-customer chains of both shops. It exits without changes when rows already
        /// exist, when an option suppresses them, or when ShopToutStretchBuildYS is on and no
        /// request bill is referenced. Otherwise it deletes old rows, finds the registering
        /// customers, takes types and prices from the original bill, the request bill or the
        /// chains, reprices rows by price type, and inserts one Accounting row per group.
        /// </summary>
        public static void BuildAccountList(Database db, DbConnection conn, DbTransaction trans, string shopToutID, string customer_id, string originalShopToutID)
        {
            string shopApplyoutID = string.Empty;
            StringBuilder sb = new StringBuilder();
            string accountingModuleID = "ShopTout";
            string frmCustomerFlag = string.Empty;
            bool frmAccListFlag = false;
            string frmAccountCustomer_ID = string.Empty;
            string toCustomerFlag = string.Empty;
            string toAccountCustomer_ID = string.Empty;
            string frmCustomer_ID = string.Empty;
            string toCustomer_ID = string.Empty;
            bool toAccListFlag = false;
            DbCommand comm;
            // Existing accounting rows win: the method sends a batch that is only a SQL comment
            // naming the bill, then returns. Rows entered with the bill are not regenerated on
            // this path.
            if (IsHasAccountingData(db, conn, trans, shopToutID))
            {
                comm = db.GetSqlStringCommand(string.Format("-- 渠道调出单[{0}],已生成核销数据.", shopToutID));
                comm.Connection = conn;
                comm.Transaction = trans;
                comm.ExecuteNonQuery();
                return;
            }
            sb.Clear();
            sb.AppendLine("SELECT A.ToutShop, ISNULL(C1.AccountCustomerFlag,0) AS OutAccFlag, C1.AccountCustomer_ID AS OutAccID,C1.Mathod AS OutMathod,");
            sb.AppendLine("       A.TinShop,ISNULL(C2.AccountCustomerFlag,0) AS InAccFlag, C2.AccountCustomer_ID AS InAccID, C2.Mathod AS InMathod,");
            sb.AppendLine("       A.ShopApplyOutID ");
            sb.AppendLine("FROM ShopTout A ");
            sb.AppendLine("INNER JOIN Customer C1 ON A.ToutShop = C1.Customer_ID ");
            sb.AppendLine("INNER JOIN Customer C2 ON A.TinShop = C2.Customer_ID ");
            sb.AppendLine("WHERE A.ShopToutID = @ShopToutID ");
            comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            // Both shops are INNER JOINed to Customer. If either is missing, dt has no row and all
            // the IDs and flags keep their empty or false initial values.
            DataTable dt = db.ExecuteDataSet(comm, trans).Tables[0];
            if (dt.Rows.Count == 1)
            {
                frmCustomer_ID = dt.Rows[0]["ToutShop"].ToString();
                frmCustomerFlag = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["OutMathod"]);
                frmAccListFlag = Torvoza.Core.ConvertService.ConvertToBool(dt.Rows[0]["OutAccFlag"]);
                frmAccountCustomer_ID = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["OutAccID"]).Trim();
                // An empty AccountCustomer_ID means the shop is its own accounting customer, so
                // the comparison below falls back to the shop ID.
                if (string.IsNullOrWhiteSpace(frmAccountCustomer_ID))
                    frmAccountCustomer_ID = dt.Rows[0]["ToutShop"].ToString();//如果设定了 业务关系的核算客户则显示核算客户

                toCustomer_ID = dt.Rows[0]["TinShop"].ToString();
                toCustomerFlag = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["InMathod"]);
                toAccListFlag = Torvoza.Core.ConvertService.ConvertToBool(dt.Rows[0]["InAccFlag"]);
                toAccountCustomer_ID = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["InAccID"]).Trim();
                if (string.IsNullOrWhiteSpace(toAccountCustomer_ID))
                    toAccountCustomer_ID = dt.Rows[0]["TinShop"].ToString();
                shopApplyoutID = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["ShopApplyOutID"]).Trim();
            }

            Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "检查是否相同应收帐户");
            // This check reads the option for customer_id. Example: two shops whose Mathod is
            // neither '自营' nor '专柜' and that both roll up to accounting customer P produce no
            // accounting. If either shop is '自营' or '专柜', accounting is still generated. The
            // accounting-customer comparison ignores case.
            if (ChannelOptions.GetOptionData("Customer", customer_id, "Cust_ShopLoadOutNoProduceAccountPrice") == "1")
            {
                Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), string.Format("渠道:{0},启用了渠道选项:{1}", customer_id, "Cust_ShopLoadOutNoProduceAccountPrice"));
                if (frmCustomerFlag != "自营" && frmCustomerFlag != "专柜"
                    && toCustomerFlag != "自营" && toCustomerFlag != "专柜")
                { //调出调入渠道中包含一个自营渠道的单据依然需要产生核销
                    if (frmAccountCustomer_ID.Equals(toAccountCustomer_ID, StringComparison.OrdinalIgnoreCase))
                    {
                        //调出调入的核算渠道相同,不产生核销
                        Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "相同应收帐户不生成.");
                        return;
                    }
                }
            }

            Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "检查选项:ShopToutStretchBuildYS");
            // With option ShopToutStretchBuildYS = '1' and no request bill, the method returns
            // before deleting or creating any rows.
            if (OptionsSetNet.GetOptionDataByName("ShopToutStretchBuildYS") == "1" && string.IsNullOrEmpty(shopApplyoutID))
            {//应收账拉伸
                Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "启用了:ShopToutStretchBuildYS");
                return; 
            }
            bool multilevelAccounting = true;
            Torvoza.Common.Dal.Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "是否多级核算:" + multilevelAccounting.ToString());

            //先删除后创建
            sb.Clear();
            // Any existing rows of this bill are deleted, list rows before their Accounting
            // parents, because list rows are located through Accounting.
            sb.AppendLine(" DELETE FROM A FROM AccountingList A ");
            sb.AppendLine(" INNER JOIN Accounting B ON A.AccountingID = B.AccountingID ");
            sb.AppendLine(" WHERE B.ModuleID='ShopTout' AND B.BillID=@ShopToutID");
            sb.AppendLine("");
            sb.AppendLine(" DELETE FROM Accounting WHERE ModuleID='ShopTout' AND BillID=@ShopToutID");


            comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            int existsTsfOutYSCount = 0;
            string ysFromTableName = string.Empty;
            string accountingTempTable = DatabaseService.NewTempTableName();
            string accountingListTempTable = DatabaseService.NewTempTableName();
            string accountingDataTable = DatabaseService.NewTempTableName();
            string priceGoodsTable = DatabaseService.NewTempTableName();
            string goodsPriceTempTable = DatabaseService.NewTempTableName();
            //查找调出调入的上级渠道,注明调出/调入标准
            
            ysFromTableName = SelectParentChannel(db, conn, comm, trans, frmCustomer_ID, toCustomer_ID, "cus.Customer_ID");
            Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "调入渠道:[" + toCustomer_ID + "] ");
            Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "调出渠道:[" + frmCustomer_ID + "] ");
            Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "调出渠道性质:[" + frmCustomerFlag + "] ");
            //DNF-4099 调出调入为加盟的，掌柜添加可选项“调出加盟为加盟增加拿货时，整单不生成应收，仅走铺、补货操作生成应收”
            if (ChannelOptions.GetOptionData("Customer", frmCustomer_ID, "Cust_LeagueNoProduceAccountPrice") == "1")
            {
                if (frmCustomerFlag == "加盟"
                    && toCustomerFlag == "加盟")
                { 
                    Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "[" + frmCustomer_ID + "] 启用了:Cust_LeagueNoProduceAccountPrice,整单不产生应收");
                    sb.Clear();
                    sb.AppendLine("DELETE FROM [" + ysFromTableName + "]");
                    comm = db.GetSqlStringCommand(sb.ToString());
                    comm.Connection = conn;
                    comm.Transaction = trans;
                    comm.ExecuteNonQuery();
                }
            }

            sb.Clear();
            // A VARCHAR(10) ShopToutID column is added and set to this bill's number, so the
            // fallback query can join the customer rows to the bill.
            sb.AppendLine("ALTER TABLE [" + ysFromTableName + "] ADD ShopToutID VARCHAR(10)");
            comm = db.GetSqlStringCommand(sb.ToString());
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            sb.Clear();
            sb.AppendLine("UPDATE [" + ysFromTableName + "] SET ShopToutID = @ShopToutID");
            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            //原调出单已生成核销时沿用其核销方式
            bool existsOriginalYS = false;
            // originalShopToutID is looked up as a ShopTin number and replaced by the ShopToutID
            // that ShopTin references. If that earlier transfer-out bill has accounting rows,
            // their types, registering customers and price types are reused for every goods row of
            // this bill.
            string originalBillID = originalShopToutID;
            if (!string.IsNullOrWhiteSpace(originalBillID))
            {
                string sqlstr = "SELECT A.ShopToutID FROM ShopTin A WHERE A.ShopTinID = @BillID";
                comm = db.GetSqlStringCommand(sqlstr);
                comm.Connection = conn;
                comm.CommandTimeout = 60000;
                comm.Transaction = trans;
                db.AddInParameter(comm, "@BillID", DbType.AnsiString, originalBillID);
                originalBillID = DataConvert.ToString(comm.ExecuteScalar());

                sqlstr = "SELECT COUNT(1) FROM Accounting WHERE ModuleID = @AccountModuleID AND BillID = @BillID";
                comm = db.GetSqlStringCommand(sqlstr);
                comm.Connection = conn;
                comm.CommandTimeout = 60000;
                comm.Transaction = trans;
                db.AddInParameter(comm, "@AccountModuleID", DbType.AnsiString, "ShopTout");
                db.AddInParameter(comm, "@BillID", DbType.AnsiString, originalBillID);
                existsOriginalYS = DataConvert.ToInt(comm.ExecuteScalar()) > 0;

                if (existsOriginalYS)
                {
                    sb.Clear();
                    // The join to Accounting has no goods link, so each goods row is paired with
                    // each accounting row of the original bill. Example: 3 goods rows and 2
                    // accounting rows give 6 rows with IDENTITY IDs 1 to 6. Type 2 uses
                    // BalancePrice and any other type uses InPrice; Amount is that price times
                    // Quantity.
                    sb.AppendLine(" SELECT IDENTITY(INT,1,1) As ID, 'ShopTout' As ModuleID, @ShopToutID As BillID, C.AccountingType, C.RegistrationID, C.PriceType, A.ToutShop, A.TinShop,");
                    sb.AppendLine("        B.Goods_No, CASE C.AccountingType WHEN 2 THEN B.BalancePrice ELSE B.InPrice END UnitPrice, B.Quantity, CASE C.AccountingType WHEN 2 THEN B.BalancePrice ELSE B.InPrice END * B.Quantity As Amount");
                    sb.AppendLine(" INTO [" + accountingDataTable + "]");
                    sb.AppendLine(" FROM ShopTout A");
                    sb.AppendLine("     INNER JOIN ShopToutGoods B ON A.ShopToutID = B.ShopToutID");
                    sb.AppendLine("     INNER JOIN Accounting C ON C.ModuleID = @AccountModuleID AND @OriginalBillNo = C.BillID");
                    sb.AppendLine(" WHERE A.ShopToutID = @ShopToutID");
                    comm = db.GetSqlStringCommand(sb.ToString());
                    db.AddInParameter(comm, "AccountModuleID", DbType.AnsiString, "ShopTout");
                    db.AddInParameter(comm, "OriginalBillNo", DbType.AnsiString, originalBillID);
                    db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                    comm.Transaction = trans;
                    comm.Connection = conn;
                    comm.ExecuteNonQuery();
                }
            }

            // When no original rows were reused, the request bill's accounting (ModuleID
            // 'ShopApplyOut') is copied in the same cross-join form. The resulting row count
            // decides whether the chain fallback is needed.
            if (!existsOriginalYS && !string.IsNullOrEmpty(shopApplyoutID))
            {
                Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "引用渠道调出通知 " + shopApplyoutID);
                //查询是否有调出申请单核销方式
                sb.Clear();
                sb.AppendLine(" SELECT IDENTITY(INT,1,1) As ID, 'ShopTout' As ModuleID, @ShopToutID As BillID, C.AccountingType, C.RegistrationID, C.PriceType, A.ToutShop, A.TinShop,");
                sb.AppendLine("        B.Goods_No, CASE C.AccountingType WHEN 2 THEN B.BalancePrice ELSE B.InPrice END UnitPrice, B.Quantity, CASE C.AccountingType WHEN 2 THEN B.BalancePrice ELSE B.InPrice END * B.Quantity As Amount");
                sb.AppendLine(" INTO [" + accountingDataTable + "]");
                sb.AppendLine(" FROM ShopTout A");
                sb.AppendLine("     INNER JOIN ShopToutGoods B ON A.ShopToutID = B.ShopToutID");
                sb.AppendLine("     INNER JOIN Accounting C ON C.ModuleID = @AccountModuleID AND A.ShopApplyoutID = C.BillID");
                sb.AppendLine(" WHERE A.ShopToutID = @ShopToutID");
                comm = db.GetSqlStringCommand(sb.ToString());
                // The SQL uses @AccountModuleID, which is bound to 'ShopApplyOut' here. The final
                // batch binds the same name to 'ShopTout'.
                db.AddInParameter(comm, "AccountModuleID", DbType.AnsiString, "ShopApplyOut");
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Transaction = trans;
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                sb.Clear();
                sb.AppendLine("SELECT COUNT(1) FROM [" + accountingDataTable + "]");
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Transaction = trans;
                comm.Connection = conn;
                existsTsfOutYSCount = Torvoza.Core.ConvertService.ConvertToInt(comm.ExecuteScalar());
            }

            //调出申请单不存在的处理办法
            if (!existsOriginalYS && existsTsfOutYSCount == 0)
            {
                Log.Instance.SaveLog(string.Format("渠道调出生成应收,单据编号:{0}", shopToutID), "未引用渠道调出通知");
                // A new table name is taken because the SELECT ... INTO in the request-bill branch
                // creates the previous table even when it selects no rows, and SELECT INTO fails
                // if the target name already exists.
                accountingDataTable = DatabaseService.NewTempTableName();
                sb.Clear();
                sb.AppendLine("");
                // A customer row with AccountingName '应收减少' becomes type 2, priced at
                // BalancePrice, with PriceType from LoadOutMode. Every other row becomes type 1,
                // priced at InPrice, with LoadInMode. A NULL mode becomes '补货'. Example: 5 units
                // with BalancePrice 80 and InPrice 90 give Amount 400 for the '应收减少' customer and
                // 450 for the other.
                sb.AppendLine(" SELECT IDENTITY(INT,1,1) As ID, 'ShopTout' As ModuleID, @ShopToutID As BillID, CASE C.AccountingName WHEN '应收减少' THEN 2 ELSE 1 END AS AccountingType, C.Customer_ID AS RegistrationID, CASE C.AccountingName WHEN '应收减少' THEN ISNULL(A.LoadOutMode,'补货') ELSE ISNULL(A.LoadInMode,'补货') END AS PriceType, A.ToutShop, A.TinShop,");
                sb.AppendLine("        B.Goods_No, CASE C.AccountingName WHEN '应收减少' THEN B.BalancePrice ELSE B.InPrice END UnitPrice, B.Quantity, CASE C.AccountingName WHEN '应收减少' THEN B.BalancePrice ELSE B.InPrice END * B.Quantity As Amount");
                sb.AppendLine(" INTO [" + accountingDataTable + "]");
                sb.AppendLine(" FROM ShopTout A");
                sb.AppendLine("     INNER JOIN ShopToutGoods B ON A.ShopToutID = B.ShopToutID");
                sb.AppendLine("     INNER JOIN [" + ysFromTableName + "] C ON A.ShopToutID = C.ShopToutID ");
                sb.AppendLine(" WHERE A.ShopToutID = @ShopToutID");

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);

                comm.Transaction = trans;
                comm.Connection = conn;
                comm.ExecuteNonQuery();                
            }

            //检查应收商品是否有没有输入限价商品
            sb.Clear();
            // The price batch walks every staged row with a cursor. Rows whose registering
            // customer is one of the two shops keep their bill price. For any other customer,
            // p_GetPriceByBatch writes that customer's prices for all staged goods, and the row
            // takes BuPrice, PuPrice, QiPrice or MaiPrice for PriceType '补货', '铺货', '期货' or '买断'.
            // Any other PriceType keeps the bill price.
            sb.AppendLine(" DECLARE @HasData BIT");
            sb.AppendLine(" SET @HasData = 0");
            sb.AppendLine(" DECLARE @ID INT");
            sb.AppendLine(" DECLARE @RegistrationID VARCHAR(50)");
            sb.AppendLine(" DECLARE @PriceType VARCHAR(50)");
            sb.AppendLine(" DECLARE @ToutShop VARCHAR(50)");
            sb.AppendLine(" DECLARE @TinShop VARCHAR(50)");
            sb.AppendLine(" DECLARE pcursor CURSOR FOR SELECT ID,RegistrationID,PriceType, ToutShop, TinShop FROM [" + accountingDataTable + "]");
            // priceGoodsTable holds the distinct goods numbers of the staged rows. It is the goods
            // list passed to the price procedure on every cursor step.
            sb.AppendLine(" SELECT DISTINCT Goods_No INTO [" + priceGoodsTable + "] FROM [" + accountingDataTable + "]");
            sb.AppendLine(" OPEN pcursor");
            sb.AppendLine(" FETCH NEXT FROM pcursor INTO @ID,@RegistrationID,@PriceType,@ToutShop,@TinShop");
            sb.AppendLine(" WHILE @@FETCH_STATUS = 0");
            sb.AppendLine(" BEGIN");
            sb.AppendLine("     SET @HasData=1");
            sb.AppendLine("     IF @RegistrationID = @ToutShop OR @RegistrationID = @TinShop");
            sb.AppendLine("     BEGIN");
            sb.AppendLine("         FETCH NEXT FROM pcursor INTO @ID, @RegistrationID, @PriceType, @ToutShop, @TinShop");
            sb.AppendLine("         CONTINUE");
            sb.AppendLine("     END");
            sb.AppendLine("     EXEC p_GetPriceByBatch @Customer_ID=@RegistrationID,@GoodsTable='" + priceGoodsTable + "',@DataTable='" + goodsPriceTempTable + "'");
            sb.AppendLine("     IF @PriceType='补货'");
            sb.AppendLine("         UPDATE A SET A.UnitPrice = B.BuPrice, A.Amount = B.BuPrice * A.Quantity");
            sb.AppendLine("         FROM [" + accountingDataTable + "] A INNER JOIN [" + goodsPriceTempTable + "] B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("         WHERE A.ID = @ID");
            sb.AppendLine("     IF @PriceType='铺货'");
            sb.AppendLine("         UPDATE A SET A.UnitPrice = B.PuPrice, A.Amount = B.PuPrice * A.Quantity");
            sb.AppendLine("         FROM [" + accountingDataTable + "] A INNER JOIN [" + goodsPriceTempTable + "] B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("         WHERE A.ID = @ID");
            sb.AppendLine("     IF @PriceType='期货'");
            sb.AppendLine("         UPDATE A SET A.UnitPrice = B.QiPrice, A.Amount = B.QiPrice * A.Quantity");
            sb.AppendLine("         FROM [" + accountingDataTable + "] A INNER JOIN [" + goodsPriceTempTable + "] B ON A.Goods_No = B.Goods_No");
            sb.AppendLine("         WHERE A.ID = @ID");
            sb.AppendLine("     IF @PriceType='买断'");
            sb.AppendLine("         UPDATE A SET A.UnitPrice = B.MaiPrice, A.Amount= B.MaiPrice * A.Quantity");
            sb.AppendLine("         FROM [" + accountingDataTable + "] A INNER JOIN [" + goodsPriceTempTable + "] B ON A.Goods_No = B.Goods_No\n");
            sb.AppendLine("         WHERE  a.ID=@ID");
            sb.AppendLine(" FETCH NEXT FROM pcursor INTO @ID, @RegistrationID, @PriceType, @ToutShop, @TinShop");
            sb.AppendLine(" END");
            sb.AppendLine(" CLOSE pcursor");
            sb.AppendLine(" DEALLOCATE pcursor");
            // With no staged rows, RETURN ends the whole batch here. The overrides and inserts
            // appended below then never run, and no accounting is created.
            sb.AppendLine(" IF @HasData = 0 RETURN");

            // When the request bill supplied the rows, its AccountingList prices replace the
            // cursor prices for customers other than the two shops, matched on type, customer,
            // price type and goods. Goods with no request-bill price keep their current price.
            if (existsTsfOutYSCount > 0) //有调出申请单核销,取出应收或者应付金额覆盖后续外部整单输入的单价
            {
                sb.AppendLine();
                sb.AppendLine("     UPDATE A SET A.UnitPrice = ISNULL(C.Price,0), A.Amount = ISNULL(C.Price,0) * ISNULL(A.Quantity,0)");
                sb.AppendLine(string.Format("   FROM [{0}] a", accountingDataTable));
                sb.AppendLine("   INNER JOIN Accounting B ON A.AccountingType = B.AccountingType AND A.RegistrationID = B.RegistrationID AND B.BillID = @ShopApplyOutID AND B.ModuleID = 'ShopApplyOut' AND A.PriceType = B.PriceType");
                sb.AppendLine("   INNER JOIN AccountingList C ON B.AccountingID = C.AccountingID AND A.Goods_No = C.Goods_No");
                sb.AppendLine("   WHERE A.RegistrationID <> A.ToutShop AND A.RegistrationID <> A.TinShop");
            }

            // When the original bill supplied the rows, its AccountingList prices replace the
            // cursor prices in the same way, matched by type, customer, price type and goods.
            if (existsOriginalYS) //原调出单已有核销,取出其单价覆盖
            {
                sb.AppendLine();
                sb.AppendLine("     UPDATE A SET A.UnitPrice = ISNULL(C.Price,0), A.Amount = ISNULL(C.Price,0) * ISNULL(A.Quantity,0)");
                sb.AppendLine(string.Format("   FROM [{0}] a", accountingDataTable));
                sb.AppendLine("   INNER JOIN Accounting B ON A.AccountingType = B.AccountingType AND A.RegistrationID = B.RegistrationID AND B.BillID = @OriginalBillNo AND B.ModuleID = 'ShopTout' AND A.PriceType = B.PriceType");
                sb.AppendLine("   INNER JOIN AccountingList C ON B.AccountingID = C.AccountingID AND A.Goods_No = C.Goods_No");
                sb.AppendLine("   WHERE A.RegistrationID <> A.ToutShop AND A.RegistrationID <> A.TinShop");
            }

            //形成应收核销
            //1.取相关的渠道
            //2.取相关商品单价
            //3.生成核销
            //源数据应收增加,应付减少
            sb.AppendLine(";WITH cteData ");
            sb.AppendLine("AS (");
            sb.AppendLine("    SELECT DISTINCT ModuleID, BillID, ISNULL(AccountingType,0) AS AccountingType,ISNULL(RegistrationID,'') AS RegistrationID,ISNULL(PriceType,'') AS PriceType ");
            sb.AppendLine("    FROM [" + accountingDataTable + "] A ");
            sb.AppendLine(")");
            sb.AppendLine("SELECT NEWID() AS AccountingID, * INTO [" + accountingTempTable + "] FROM cteData ");
            sb.AppendLine("");
            sb.AppendLine("SELECT A.AccountingID, B.Goods_No, B.UnitPrice,B.Quantity, B.Amount ");
            sb.AppendLine("INTO [" + accountingListTempTable + "] ");
            sb.AppendLine("FROM [" + accountingTempTable + "] A ");
            sb.AppendLine("INNER JOIN [" + accountingDataTable + "] B ON A.ModuleID = B.ModuleID AND A.AccountingType = B.AccountingType AND A.BillID = B.BillID AND A.RegistrationID = B.RegistrationID AND A.PriceType = B.PriceType");
            sb.AppendLine("");
            sb.AppendLine("INSERT INTO Accounting(AccountingID,ModuleID,BillID,AccountingType,RegistrationID,PriceType)");
            sb.AppendLine("SELECT AccountingID,'ShopTout',A.BillID,A.AccountingType,A.RegistrationID,A.PriceType");
            sb.AppendLine("FROM [" + accountingTempTable + "] A ");
            sb.AppendLine("");
            sb.AppendLine("INSERT INTO AccountingList(AccountingID,Goods_No,Price,Quantity,Amount)");
            // Amount is recomputed as price times quantity, with NULLs treated as 0, rather than
            // copied from the staged row.
            sb.AppendLine("SELECT A.AccountingID,A.Goods_No,ISNULL(A.UnitPrice,0), ISNULL(A.Quantity,0), ISNULL(A.UnitPrice,0)*ISNULL(A.Quantity,0)");
            sb.AppendLine("FROM [" + accountingListTempTable + "] A ");
            // The cursor, overrides and inserts run as one command inside trans, which is why the
            // RETURN above can skip everything after it.
            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            db.AddInParameter(comm, "Customer_ID", DbType.AnsiString, customer_id);
            db.AddInParameter(comm, "AccountModuleID", DbType.AnsiString, accountingModuleID);
            db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, shopApplyoutID);
            db.AddInParameter(comm, "OriginalBillNo", DbType.AnsiString, originalBillID);

            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the name of a new table listing the customers that register accounting between
        /// frmCustomer_ID and toCustomer_ID. Sending-side customers get AccountingName '应收减少' and
        /// receiving-side customers '应收增加', plus the columns in columnNames from Customer cus. Each
        /// side is the shop followed by its chain of AccountCustomer_ID parents. Customers with
        /// Mathod '自营' or '专柜' are left out, and customers shared by both chains are removed.
        /// </summary>
        private static string SelectParentChannel(Database db, DbConnection conn, DbCommand comm, DbTransaction trans, string frmCustomer_ID, string toCustomer_ID, string columnNames)
        {
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            StringBuilder sb = new StringBuilder();

            string frmTempTable = DatabaseService.NewTempTableName();
            string toTempTable = DatabaseService.NewTempTableName();
            string reTempTable = DatabaseService.NewTempTableName();
            sb.Length = 0;
            // The recursive CTE follows AccountCustomer_ID upward from the shop. It stops when
            // there is no parent, when the parent is the starting shop, or when the parent points
            // straight back to the row it came from.
            sb.AppendLine("With RootNodeCTE(Customer_ID, AccountCustomer_ID)");//存放有效的parent ID，并且去重
            sb.AppendLine("As ( ");
            sb.AppendLine("SELECT Customer_ID, ISNULL(AccountCustomer_ID,'') As AccountCustomer_ID FROM Customer WHERE Customer_ID = @FrmCustomer_ID");
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
            sb.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
            sb.AppendLine("WHERE ct.Customer_id <> @FrmCustomer_ID");
            sb.AppendLine("  AND RootNodeCTE.Customer_ID <> ISNULL(ct.AccountCustomer_ID,'')");
            sb.AppendLine(")");
            sb.AppendLine("");
            sb.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
            // Flag is 1 for '自营' and '专柜' customers, which are later dropped by WHERE T.Flag = 0.
            sb.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
            sb.AppendLine("INTO " + frmTempTable);
            sb.AppendLine("FROM [Customer] A");
            sb.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
            sb.AppendLine(" ORDER BY a.Customer_ID");

            // The sending chain is materialised in its own command first; the receiving chain, the
            // merge and the final table are built in the second batch below.
            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "FrmCustomer_ID", DbType.AnsiString, frmCustomer_ID);

            comm.Transaction = trans;
            comm.Connection = conn;
            comm.ExecuteNonQuery();
            string toTempTable2 = DatabaseService.NewTempTableName();

            sb.Length = 0;
            sb.AppendLine(" With RootNodeCTE(Customer_ID, AccountCustomer_ID)");
            sb.AppendLine("As ( ");
            sb.AppendLine("SELECT Customer_ID, ISNULL(AccountCustomer_ID,'') As AccountCustomer_ID FROM Customer WHERE Customer_ID = @ToCustomer_ID");
            sb.AppendLine("UNION ALL");
            sb.AppendLine("SELECT ct.Customer_ID, ct.AccountCustomer_ID FROM RootNodeCTE");
            sb.AppendLine("INNER JOIN Customer ct  ON ct.Customer_ID = RootNodeCTE.AccountCustomer_ID");
            sb.AppendLine("WHERE ct.Customer_id <> @ToCustomer_ID");
            sb.AppendLine("  AND RootNodeCTE.Customer_ID <> ISNULL(ct.AccountCustomer_ID,'')");
            sb.AppendLine(")");
            sb.AppendLine("");
            sb.AppendLine("SELECT a.Customer_id,a.AccountCustomer_ID");
            sb.AppendLine(",CASE WHEN a.Mathod IN('自营','专柜') THEN 1 ELSE 0 END Flag ");
            sb.AppendLine("INTO " + toTempTable);
            sb.AppendLine("FROM [Customer] A");
            sb.AppendLine(" INNER JOIN RootNodeCTE b ON a.Customer_ID=b.Customer_ID");
            sb.AppendLine(" ORDER BY a.Customer_ID");

            //to的上级及调入渠道 没有调出渠道上级的
            sb.AppendLine();
            sb.AppendLine(" SELECT T.*");
            sb.AppendLine("INTO " + toTempTable2);
            sb.AppendLine(" FROM ");
            sb.AppendLine(" (");
            // T combines both chains. Sending-side rows carry CID equal to their own Customer_ID,
            // and receiving-side rows carry CID NULL. A customer found on both sides with a blank
            // AccountCustomer_ID on each is dropped from both halves. UNION also removes identical
            // rows.
            sb.AppendLine(string.Format(" SELECT a.Customer_id CID,* FROM {0} a", frmTempTable));
            sb.AppendLine(string.Format(" WHERE NOT EXISTS(SELECT * FROM {0} b WHERE a.Customer_ID=b.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='' AND ISNULL(b.AccountCustomer_ID,'')='')", toTempTable));
            sb.AppendLine(" UNION ");
            sb.AppendLine(string.Format(" SELECT NULL CID,* FROM {0} a", toTempTable));
            sb.AppendLine(string.Format("  WHERE NOT EXISTS(SELECT * FROM {0} b WHERE a.Customer_ID=b.Customer_id AND ISNULL(a.AccountCustomer_ID,'')='' AND ISNULL(b.AccountCustomer_ID,'')='')", frmTempTable));
            sb.AppendLine(" ) T");
            sb.AppendLine(" WHERE T.Flag = 0");
            //和调出的上级,只要T的上级出现C的Customer_id则删除T的那条资料(总公司/专柜不处理)
            sb.AppendLine();
            // Deletes every row of a customer that occurs both as a sending-side row (C: CID
            // equals Customer_ID) and as a receiving-side row (B: CID NULL or different). A is
            // joined only on Customer_ID, so both copies are removed and a parent shared by the
            // two chains registers nothing.
            sb.AppendLine("DELETE A FROM [" + toTempTable2 + "] A ");
            sb.AppendLine("INNER JOIN [" + toTempTable2 + "] B ON A.Customer_ID = B.Customer_ID AND (B.Customer_id <> B.CID OR B.CID IS NULL) ");
            sb.AppendLine("INNER JOIN [" + toTempTable2 + "] C ON A.Customer_ID = C.Customer_ID AND C.Customer_id = C.CID ");
            sb.AppendLine("");
            // Example: sending shop A under Q, Q under P, and receiving shop B under P. P is
            // top-level on both sides and is dropped. A and Q become '应收减少' rows and B becomes an
            // '应收增加' row, assuming none of them is '自营' or '专柜'.
            sb.AppendLine(" SELECT CASE t.Customer_id WHEN T.CID THEN '应收减少' ELSE '应收增加' END AccountingName");
            sb.AppendLine("        ," + columnNames);
            sb.AppendLine(" INTO [" + reTempTable + "]");
            sb.AppendLine(" FROM [" + toTempTable2 + "] T ");
            sb.AppendLine(" INNER JOIN Customer cus ON T.Customer_id = cus.Customer_id");
            sb.AppendLine(" WHERE T.Flag = 0");
            sb.AppendLine();
            // The intermediate tables are dropped in the same batch. Only reTempTable is left for
            // the caller.
            sb.AppendLine("DROP TABLE " + frmTempTable);
            sb.AppendLine("DROP TABLE " + toTempTable);
            sb.AppendLine("DROP TABLE " + toTempTable2);

            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "FrmCustomer_ID", DbType.AnsiString, frmCustomer_ID);
            db.AddInParameter(comm, "ToCustomer_ID", DbType.AnsiString, toCustomer_ID);

            comm.Transaction = trans;
            comm.Connection = conn;
            comm.ExecuteNonQuery();

            return reTempTable;
        }

        /// <summary>
        /// Creates a transfer-in bill (ShopTin) from a transfer-out bill inside the caller's
        /// transaction. It copies the header, goods and size rows, flags the transfer-out bill and
        /// its request bill, copies the label links, and posts the new bill with ShopLoadIn.Post.
        /// Returns the new ShopTin number. A sizeCount of 0 is replaced by the configured maximum.
        /// </summary>
        public static string BuildShopLoadIn(Database db, DbConnection conn, DbTransaction trans, string shopToutID, string userNo, int sizeCount)
        {
            string shopTinID = string.Empty;
            StringBuilder sb = new StringBuilder();

            if (sizeCount == 0) sizeCount = Generic.GetMaxSizeCount();

            sb.Length = 0;
            // Example: sizeCount 2 gives fields ', S1, S2', used in both the insert and select
            // column lists of the size tables.
            for (int i = 1; i <= sizeCount; i++)
            {
                sb.AppendFormat(", S{0}", i.ToString());
            }
            string fields = sb.ToString();

            string tempTable = Generic.GetTempTableName();
            string tempTableDetail = Generic.GetTempTableName();
            string tempTableSize = Generic.GetTempTableName();
            bool existsShopTinCompare = Generic.ExistsTable("ShopTinCompare");

            sb.Length = 0;
            // The bill's header, goods and detail rows are copied to tables first, and the inserts
            // below read from those copies.
            sb.AppendLine(" SELECT * INTO [" + tempTable + "] ");
            sb.AppendLine(" FROM ShopTout WHERE ShopToutID = @ShopToutID");

            sb.AppendLine(" SELECT * INTO [" + tempTableDetail + "] ");
            sb.AppendLine(" FROM ShopToutGoods WHERE ShopToutID = @ShopToutID");

            sb.AppendLine(" SELECT * INTO [" + tempTableSize + "] ");
            sb.AppendLine(" FROM ShopToutDetail ");
            sb.AppendLine(" WHERE EXISTS( SELECT 1 FROM ShopToutGoods WHERE ShopToutID = @ShopToutID AND ShopToutDetail.ShopTOutGoodsID = ShopTOutGoodsID)");

            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            string sqlstr = "SELECT TinShop FROM ShopTout WHERE ShopToutID = @ShopToutID";
            comm = db.GetSqlStringCommand(sqlstr);
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            comm.Connection = conn;
            comm.Transaction = trans;
            string id_Scale = DataConvert.ToString(comm.ExecuteScalar()).Trim();

            // The new number is built from the prefix argument 'J' and the receiving shop, which
            // is read from the bill inside the transaction.
            shopTinID = Generic.GetNewBillNo("J", "ShopTin", "ShopTinID", id_Scale);

            sb.Length = 0;
            // The new header copies the shops, uses Tout_Date as Tin_Date and the transfer-out
            // PostUser as Operator, and appends a fixed note to the remark. It is stored as Type
            // 2, unposted, with ShopToutID linking back to this bill.
            sb.AppendLine(" INSERT  INTO ShopTin ( ShopTinID, ToutShop, TinShop, Tin_Date, Modi_Date, Operator, remark,");
            sb.AppendLine("                        ShopToutID, Type, Posted, PostedDate, PostUser, Input_Date )");
            sb.AppendLine(" SELECT  @ShopTinID, ToutShop, TinShop, Tout_Date, Modi_Date, PostUser,");
            sb.AppendLine("         ISNULL(CONVERT(VARCHAR(8000),remark),'')+'，店铺调出单审核时自动生成该单据', ShopToutID, 2, 0, NULL, NULL, Input_Date");
            sb.AppendLine(" FROM " + tempTable);
            sb.AppendLine();
            sb.AppendLine(" INSERT  INTO ShopTinGoods ( ShopTinGoodsID, ShopTinID, Goods_No, Grade,");
            sb.AppendLine("                              Quantity, BalancePrice, UnitPrice, Discount, OutPrice, LoadOutDiscount)");
            // Goods IDs keep their row suffix: REPLACE swaps the transfer-out number inside each
            // ShopToutGoodsID for the new ShopTin number, and detail rows are mapped the same way
            // so they still point at their goods row. Prices shift on the way: InPrice becomes
            // BalancePrice, BalancePrice becomes OutPrice, and UnitPrice stays.
            sb.AppendLine(" SELECT REPLACE(ShopToutGoodsID, @ShopToutID, @ShopTinID), @ShopTinID,");
            sb.AppendLine("        Goods_No, Grade, Quantity, InPrice, UnitPrice, Discount, BalancePrice, LoadOutDiscount");
            sb.AppendLine(" FROM " + tempTableDetail);
            sb.AppendLine();
            sb.AppendLine(" INSERT  INTO ShopTinDetail ( ShopTinGoodsID, ColorID, Long " + fields + ")");
            sb.AppendLine(" SELECT REPLACE(ShopToutGoodsID, @ShopToutID, @ShopTinID) , ColorID , Long" + fields);
            sb.AppendLine(" FROM " + tempTableSize);

            // When a ShopTinCompare table exists, the same goods and size rows are also written to
            // ShopTinSSGoods and ShopTinSSDetail with the same IDs.
            if (existsShopTinCompare)
            {
                sb.AppendLine();
                sb.AppendLine(" INSERT INTO ShopTinSSGoods ( ShopTinSSGoodsID, ShopTinID, Goods_No, Grade,");
                sb.AppendLine("                              Quantity, BalancePrice, UnitPrice, Discount, OutPrice, LoadOutDiscount)");
                sb.AppendLine(" SELECT REPLACE(ShopToutGoodsID, @ShopToutID, @ShopTinID), @ShopTinID,");
                sb.AppendLine("        Goods_No, Grade, Quantity, InPrice, UnitPrice, Discount, BalancePrice, LoadOutDiscount");
                sb.AppendLine(" FROM " + tempTableDetail);

                sb.AppendLine();
                sb.AppendLine(" INSERT INTO ShopTinSSDetail ( ShopTinSSGoodsID, ColorID, Long " + fields + " )");
                sb.AppendLine(" SELECT REPLACE(ShopToutGoodsID, @ShopToutID, @ShopTinID) , ColorID , Long" + fields);
                sb.AppendLine(" FROM " + tempTableSize);
            }

            sb.AppendLine();
            // Flag is set to 1 on the transfer-out bill and on its request bill. SelectForShopTin
            // excludes flagged transfer-out bills.
            sb.AppendLine(" UPDATE ShopTout SET Flag = 1 WHERE ShopToutID = @ShopToutID");
            sb.AppendLine();
            sb.AppendLine(" UPDATE ShopApplyOut SET Flag = 1");
            sb.AppendLine(" WHERE EXISTS ( SELECT 1 FROM ShopTout");
            sb.AppendLine("                WHERE ShopApplyOutID = ShopApplyOut.ShopApplyOutID");
            sb.AppendLine("                  AND ShopToutID =  @ShopToutID)");

            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopTinID", DbType.AnsiString, shopTinID);
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            string labelBillNameST = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopToutLabelBill);
            string labelBillNameTT = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopTinLabelBill);
            sb.Length = 0;
            // Every label row bound to the transfer-out bill is duplicated for the transfer-in
            // bill, keeping LabelNo and CartonMark, with UpdateTime set to the server time.
            sb.AppendLine("INSERT INTO GoodsLabelBill(LabelNo,AccBillType,AccBillNo,CartonMark,UpdateTime)");
            sb.AppendLine("SELECT LabelNo,@LabelBillNameTT,@ShopTinID,CartonMark,GETDATE()");
            sb.AppendLine("     FROM GoodsLabelBill ");
            sb.AppendLine("WHERE AccBillNo = @ShopToutID");
            sb.AppendLine("AND AccBillType = @LabelBillNameST");
            comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "LabelBillNameTT", DbType.AnsiString, labelBillNameTT);
            db.AddInParameter(comm, "ShopTinID", DbType.AnsiString, shopTinID);
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            db.AddInParameter(comm, "LabelBillNameST", DbType.AnsiString, labelBillNameST);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();

            // The new bill is posted inside the same transaction. When this is reached from Post,
            // a failure here rolls back the whole transfer-out post.
            ShopLoadIn.Post(shopTinID, userNo, db, conn, trans);

            return shopTinID;
        }

        /// <summary>
        /// 删除审核后的单据
        /// </summary>
        /// <param name="shopToutId"></param>
        /// <returns></returns>
        public static int DeleteByID(string shopToutID, string userNo)
        {
            // Deletes the header row, removes the bill's label links and adds a DeleteBill task,
            // all in one transaction. The task is run only after Commit. Returns the number of
            // header rows deleted, which is 0 when the bill was not found; the label removal and
            // the task still happen in that case.
            int ret = 0;
            DbTransaction trans = null;
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                trans = conn.BeginTransaction();
                try
                {
                    string sql = "DELETE FROM ShopTout WHERE ShopToutID = @ShopToutID";
                    DbCommand comm = db.GetSqlStringCommand(sql);
                    db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                    comm.Connection = conn;
                    comm.Transaction = trans;
                    ret = comm.ExecuteNonQuery();

                    string labelBillNameST = GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopToutLabelBill);
                    GoodsLabel.DeleteGoodsLabelForBill(db, conn, trans, labelBillNameST, shopToutID);

                    int taskID = Task.AddTask(db, conn, trans, "channelAllocOut", shopToutID, Task.TaskType.DeleteBill);
                    Log.Instance.SaveLog("推送中台", string.Format("删除渠道调出:{0},任务ID:{1}", shopToutID, taskID));
                    trans.Commit();
                    trans = null;

                    if (taskID > 0)
                    {
                        CentralAPI.ExecuteTask(taskID);
                    }
                }
                catch (Exception ex)
                {
                    if (trans != null) trans.Rollback();
                    trans = null;
                    throw ex;
                }
            }

            return ret;
        }

        /// <summary>
        /// 按“渠道调入验收-从调出单中选”的查询条件查询数据
        /// </summary>
        /// <returns></returns>
        public static DataSet SelectForShopTin(string userNo, string tinShop, string toutShop)
        {
            // Overload with no bill-number filter, so every open bill that passes the shop and
            // rights filters is listed.
            return SelectForShopTin(userNo, tinShop, toutShop, "");
        }

        /// <summary>
        /// 按“渠道调入验收-从调出单中选”的查询条件查询数据
        /// </summary>
        /// <returns></returns>
        public static DataSet SelectForShopTin(string userNo, string tinShop, string toutShop, string shopToutID)
        {
            // Lists transfer-out bills still open for a transfer-in: posted, Flag not 1, not
            // referenced by any ShopTin, and with TinShop (or a '全部' row) in the user's
            // RightCustEdit rights. Empty tinShop, toutShop or shopToutID values add no filter.
            // Quantity and Amount are filled from the goods rows with BalancePrice as the price,
            // and the result is ordered newest first.
            DataSet ret = null;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sb = new StringBuilder();
            string relativeTempTable = Generic.GetTempTableName();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                string sizeQuantityFieldType = Torvoza.Common.Dal.Commons.GetQuantityFieldType();
                sb.Length = 0;
                // ct is joined on TOutShop and tos on TinShop, so ToutShopAbbrev and TinShopAbbrev
                // each belong to their own shop.
                sb.AppendLine("SELECT a.ShopToutID,a.Manual_ID,a.Tout_Date,a.TinShop,a.ToutShop,ct.Abbrev ToutShopAbbrev,tos.Abbrev TinShopAbbrev");
                sb.AppendLine("     , CAST(0 AS " + sizeQuantityFieldType + ") As Quantity, CAST(0.00 AS DECIMAL(18,2)) As Amount, CAST(a.Remark As VARCHAR(200)) As Remark");
                sb.AppendLine("INTO " + relativeTempTable);
                sb.AppendLine("FROM ShopTout a");
                sb.AppendLine("     INNER JOIN Customer ct ON ct.Customer_ID = a.TOutShop");
                sb.AppendLine("     LEFT JOIN Customer tos ON tos.Customer_ID = a.TinShop");
                sb.AppendLine("WHERE a.Flag<>1 AND a.posted=1");

                if (!string.IsNullOrEmpty(shopToutID))
                {
                    sb.AppendLine(" AND a.ShopToutID=@ShopToutID");
                }
                if (!string.IsNullOrEmpty(tinShop))
                {
                    sb.AppendLine("     AND A.TinShop=@TinShop");
                }

                if (!string.IsNullOrEmpty(toutShop))
                {
                    sb.AppendLine("     AND A.ToutShop=@ToutShop");
                }

                sb.AppendLine("  AND EXISTS (SELECT 0 FROM RightCustEdit rct WHERE (a.TinShop = rct.Customer_ID OR rct.Customer_ID = '全部') AND rct.UserNo = @userNo)");
                sb.AppendLine("  AND NOT EXISTS(SELECT 0 FROM ShopTin WHERE ShopToutID=a.ShopToutID)");

                DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "TinShop", DbType.AnsiString, tinShop);
                db.AddInParameter(comm, "ToutShop", DbType.AnsiString, toutShop);
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                db.AddInParameter(comm, "UserNo", DbType.AnsiString, userNo);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                Generic.UpdateBillQuantityAndAmount(db, conn, relativeTempTable, "ShopToutGoods", "ShopToutID", relativeTempTable, "Quantity", "BalancePrice");

                comm = db.GetSqlStringCommand(string.Format("SELECT * FROM {0} order by Tout_Date desc,ShopToutID desc", relativeTempTable));

                comm.Connection = conn;
                ret = db.ExecuteDataSet(comm);
            }
            return ret;
        }



        /// <summary>
        /// Print DataSet for one bill: SelectPrintByID's tables plus DictSize rows for every size
        /// class used by the bill's goods. It is linked by relations Main_Goods (header to goods)
        /// and Goods_Detail (goods to sizes), then customer info for both shops is added.
        /// Relations.Add with two columns also creates constraints, so a goods row without its
        /// header or a detail row without its goods row makes adding the relation throw.
        /// </summary>
        public static DataSet GetPrintDataByID(string shopToutID)
        {
            DataSet ds = SelectPrintByID(shopToutID);

            StringBuilder sb = new StringBuilder();

            //处理固定尺码组
            sb.Length = 0;
            sb.AppendLine(" SELECT DISTINCT A.* ");
            sb.AppendLine(" FROM DictSize A ");
            sb.AppendLine(" INNER JOIN Goods G ON A.Size_Class = G.Size_Class");
            sb.AppendLine(" INNER JOIN ShopToutGoods C ON C.Goods_No = G.Goods_No");
            sb.AppendLine(" WHERE C.ShopToutID = @ShopToutID");

            Database db = DatabaseService.NewDatabase();

            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            DataSet dataSetTemp = db.ExecuteDataSet(comm);
            DataTable dtTemp = dataSetTemp.Tables[0];
            dataSetTemp.Tables.Remove(dtTemp);
            dtTemp.TableName = "DictSize";
            dataSetTemp.Clear();
            dataSetTemp.Dispose();
            ds.Tables.Add(dtTemp);

            ds.Relations.Add("Main_Goods", ds.Tables["ShopTout"].Columns["ShopToutID"], ds.Tables["ShopToutGoods"].Columns["ShopToutID"]);
            ds.Relations.Add("Goods_Detail", ds.Tables["ShopToutGoods"].Columns["ShopToutGoodsID"], ds.Tables["ShopToutDetail"].Columns["ShopToutGoodsID"]);
            Generic.GetBillPrintCustomerInfoByOption(ds, db, "ShopTout", "ShopToutID", shopToutID, "ToutShop", "OutCustomerInfo", "");
            Generic.GetBillPrintCustomerInfoByOption(ds, db, "ShopTout", "ShopToutID", shopToutID, "TinShop", "InCustomerInfo", "");
            return ds;
        }

        /// <summary>
        /// Runs three SELECTs in one batch and names the tables by position, then adds an optional
        /// GoodsInfo table and runs an optional plugin pass.
        /// </summary>
        private static DataSet SelectPrintByID(string shopToutID)
        {
            DataSet ret = null;
            StringBuilder sb = new StringBuilder();

            sb.Length = 0;
            sb.AppendLine(" SELECT A.*, CT.Abbrev AS ToutShopAbv, CT.Customer_Na AS ToutShopName,TOS.Abbrev AS TinShopAbv,");
            sb.AppendLine("        TOS.Customer_Na AS TinShopName, RO.UserName AS OperatorName, RP.UserName AS PostUserName, ");
            sb.AppendLine("        BM.Name AS BuisnessManName");
            sb.AppendLine(" FROM ShopTout A ");
            sb.AppendLine("      INNER JOIN Customer CT ON CT.Customer_ID = A.TOutShop");
            sb.AppendLine("      LEFT  JOIN Customer TOS ON TOS.Customer_ID = A.TinShop");
            sb.AppendLine("      LEFT  JOIN [Right] RO ON RO.UserNo = A.Operator");
            sb.AppendLine("      LEFT  JOIN [Right] RP ON RP.UserNo = A.PostUser");
            sb.AppendLine("      LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
            sb.AppendLine(" WHERE A.ShopToutID = @ShopToutID");
            sb.AppendLine();

            // DpAmount is the goods list price times the goods-row quantity, with NULLs treated as
            // 0.
            sb.AppendLine(" SELECT B.*, G.Goods_Name, G.UnitPrice AS DpPrice, G.Pattern, G.Item, G.Size_Class, vdp.DpPriceByBatch, vdp.DpPriceByRetail  ");
            sb.AppendLine("       ,ISNULL(G.UnitPrice,0) * ISNULL(B.Quantity,0) AS DpAmount ");
            sb.AppendLine(" FROM ShopToutGoods B");
            sb.AppendLine("      INNER JOIN ShopTout A ON A.ShopToutID = B.ShopToutID");
            sb.AppendLine("      INNER JOIN Goods G ON G.Goods_No = B.Goods_No");
            sb.AppendLine("      LEFT JOIN vGoodsDpPrice vdp ON vdp.Goods_No = B.Goods_No AND vdp.Customer_ID = A.ToutShop");
            sb.AppendLine(" WHERE B.ShopToutID = @ShopToutID ");
            sb.AppendLine();

            // Each size row carries the goods row's three prices and the goods' DpPrice2 to
            // DpPrice12 columns.
            sb.AppendLine(" SELECT C.*, vgc.Color, G.UnitPrice AS DpPrice, B.UnitPrice, B.BalancePrice, B.InPrice, vdp.DpPriceByBatch, vdp.DpPriceByRetail");
            sb.AppendLine("       ,g.DpPrice2,g.DpPrice3,g.DpPrice4,g.DpPrice5,g.DpPrice6,g.DpPrice7,g.DpPrice8,g.DpPrice9,g.DpPrice10,g.DpPrice11,g.DpPrice12");
            sb.AppendLine(" FROM ShopToutDetail C ");
            sb.AppendLine("      INNER JOIN ShopToutGoods B ON B.ShopToutGoodsID = C.ShopToutGoodsID ");
            sb.AppendLine("      INNER JOIN ShopTout A ON A.ShopToutID = B.ShopToutID");
            sb.AppendLine("      INNER JOIN Goods G ON G.Goods_No = B.Goods_No");
            sb.AppendLine("      LEFT  JOIN vGoodsColor vgc ON vgc.Goods_No = B.Goods_No AND vgc.ColorID = C.ColorID");
            sb.AppendLine("      LEFT  JOIN vGoodsDpPrice vdp ON vdp.Goods_No = B.Goods_No AND vdp.Customer_ID = A.ToutShop");
            sb.AppendLine(" WHERE B.ShopToutID = @ShopToutID ");


            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
            ret = db.ExecuteDataSet(comm);

            ret.DataSetName = "ShopTout";
            ret.Tables[0].TableName = "ShopTout";
            ret.Tables[1].TableName = "ShopToutGoods";
            ret.Tables[2].TableName = "ShopToutDetail";

            //2011-12-12 按选项加打印列
            string printGoodsFields = Generic.GetOptions("BillPrintGoodsFields");
            // Option BillPrintGoodsFields is a column list spliced into a SELECT over Goods.
            // Goods.Goods_No is prepended unless the list already names Goods_No or contains '*',
            // because the relation below needs that column. There is one row per goods row of the
            // bill, so a goods number repeated on the bill repeats here; the relation is added
            // without constraints, so duplicates do not throw.
            if (!string.IsNullOrWhiteSpace(printGoodsFields))
            {
                if (printGoodsFields.IndexOf("Goods_No", StringComparison.OrdinalIgnoreCase) == -1
                    && printGoodsFields.IndexOf("*", StringComparison.OrdinalIgnoreCase) == -1
                    ) printGoodsFields = "Goods.Goods_No," + printGoodsFields;
                sb.Length = 0;
                sb.AppendLine(string.Format(" SELECT {0} FROM Goods ", printGoodsFields));
                sb.AppendLine(" INNER JOIN ShopToutGoods b On Goods.Goods_No = b.Goods_No");
                sb.AppendLine(" WHERE b.ShopToutID = @ShopToutID");
                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                DataTable dtGoodsInfo = db.ExecuteDataSet(comm).Tables[0];
                dtGoodsInfo.TableName = "GoodsInfo";
                // Copy() is used because the fetched table still belongs to the DataSet it was
                // loaded into.
                ret.Tables.Add(dtGoodsInfo.Copy());
                ret.Relations.Add("Goods_Info", ret.Tables["ShopToutGoods"].Columns["Goods_No"], ret.Tables["GoodsInfo"].Columns["Goods_No"], false);
            }

            // Plugins are looked up under bin\Enhancement of the running web application, which
            // requires HttpContext.Current to be set. When the folder is missing or the plugin
            // does not override SelectPrintByIDExtend, the DataSet is returned as built.
            PluginManager.PluginManager pm = new PluginManager.PluginManager();
            pm.PluginPath = HttpContext.Current.Request.PhysicalApplicationPath + "bin\\Enhancement";
            ShopToutExtendObject obj = null;
            if (Directory.Exists(pm.PluginPath))
                obj = (ShopToutExtendObject)pm.GetBaseType(typeof(ShopToutExtendObject).Name);

            if (obj != null && obj.MethodIsOverridden("SelectPrintByIDExtend", new Type[] { typeof(DataSet), typeof(string) }))
            {
                obj.SelectPrintByIDExtend(ret, shopToutID);
            }

            return ret;
        }

        /// <summary>
        /// Vertical print layout: one row per goods, colour, length and size, linked to the header
        /// by Main_Goods. That relation also creates constraints.
        /// </summary>
        public static DataSet GetPrintSizeVerticalDataByID(string shopToutID)
        {
            DataSet ds = SelectPrintSizeVerticalByID(shopToutID);

            ds.Relations.Add("Main_Goods", ds.Tables["ShopTout"].Columns["ShopToutID"], ds.Tables["ShopToutGoodsDetail"].Columns["ShopToutID"]);
            return ds;
        }

        /// <summary>
        /// Builds the header table and a per-size goods table. Size columns are turned into rows
        /// through GetColDataFromSize on one connection, then an optional GoodsInfo table, customer
        /// info and a plugin pass are added.
        /// </summary>
        private static DataSet SelectPrintSizeVerticalByID(string shopToutID)
        {
            DataSet ret = null;
            StringBuilder sb = new StringBuilder();

            int sizeCount = Generic.GetMaxSizeCount();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                sb.Length = 0;
                for (int i = 1; i <= sizeCount; i++)
                {
                    // Example: sizeCount 2 gives ', ISNULL(C.S1,0) As S1, ISNULL(C.S2,0) As S2',
                    // so empty sizes are read as 0.
                    sb.AppendFormat(", ISNULL(C.S{0},0) As S{0}", i.ToString());
                }
                string fields = sb.ToString();
                string tempTable = DatabaseService.NewTempTableName();
                string tempTableDetail = DatabaseService.NewTempTableName();

                sb.Length = 0;
                sb.AppendLine("SELECT B.*, C.ColorID, C.Long" + fields);
                sb.AppendLine("INTO " + tempTableDetail);
                sb.AppendLine("FROM ShopToutGoods B");
                sb.AppendLine("     INNER JOIN ShopToutDetail C ON B.ShopToutGoodsID = C.ShopToutGoodsID");
                sb.AppendLine("WHERE B.ShopToutID = @ShopToutID ");
                sb.AppendLine();
                // The goods-level Quantity column is dropped before GetColDataFromSize. The later
                // query reads Size and Quantity from the helper's output table instead.
                sb.AppendLine("ALTER TABLE " + tempTableDetail + " DROP COLUMN Quantity ");

                DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                Generic.GetColDataFromSize(db, conn, tempTableDetail, tempTable);

                string newTempTable = DatabaseService.NewTempTableName();
                sb.Length = 0;
                // The copy is ordered by goods row, goods, colour, length and the size's
                // DisplayIndex from DictSize.
                sb.AppendLine("SELECT A.* INTO [" + newTempTable + "] FROM [" + tempTable + "] A ");
                sb.AppendLine("LEFT JOIN Goods G ON G.Goods_no = A.Goods_No ");
                sb.AppendLine("LEFT JOIN DictSize B ON B.Size_Class = G.Size_class AND A.Size = B.Size");
                sb.AppendLine("ORDER BY A.ShopToutGoodsID, A.Goods_No, A.ColorID, A.Long, B.DisplayIndex");
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();
                tempTable = newTempTable;

                sb.Length = 0;
                sb.AppendLine(" SELECT A.*, CT.Abbrev AS ToutShopAbv, CT.Customer_Na AS ToutShopName,TOS.Abbrev AS TinShopAbv, ");
                sb.AppendLine("        TOS.Customer_Na AS TinShopName, RO.UserName AS OperatorName, RP.UserName AS PostUserName, ");
                sb.AppendLine("        BM.Name AS BuisnessManName");
                sb.AppendLine(" FROM ShopTout A ");
                sb.AppendLine("      INNER JOIN Customer CT ON CT.Customer_ID = A.TOutShop");
                sb.AppendLine("      LEFT  JOIN Customer TOS ON TOS.Customer_ID = A.TinShop");
                sb.AppendLine("      LEFT  JOIN [Right] RO ON RO.UserNo = A.Operator");
                sb.AppendLine("      LEFT  JOIN [Right] RP ON RP.UserNo = A.PostUser");
                sb.AppendLine("      LEFT  JOIN [BuisnessMan] BM ON A.BuisnessManID = BM.BuisnessManID");
                sb.AppendLine(" WHERE A.ShopToutID = @ShopToutID");
                sb.AppendLine();

                // Each size row gets the size's FieldName and the colour name; DpAmount uses the
                // per-size Quantity.
                sb.AppendLine(" SELECT B.*, G.Goods_Name, G.UnitPrice AS DpPrice, G.Pattern, G.Item, G.Size_Class, vdp.DpPriceByBatch, vdp.DpPriceByRetail, GS.FieldName, GC.Color  ");
                sb.AppendLine("       ,ISNULL(G.UnitPrice,0) * ISNULL(B.Quantity,0) AS DpAmount ");
                sb.AppendLine(" FROM " + tempTable + " B");
                sb.AppendLine("      INNER JOIN ShopTout A ON A.ShopToutID = B.ShopToutID");
                sb.AppendLine("      INNER JOIN Goods G ON G.Goods_No = B.Goods_No");
                sb.AppendLine("      LEFT  JOIN vGoodsSize GS ON GS.Goods_No = B.Goods_No AND GS.Size = B.Size");
                sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON GC.Goods_No = B.Goods_No AND GC.ColorID = B.ColorID");
                sb.AppendLine("      LEFT  JOIN vGoodsDpPrice vdp ON vdp.Goods_No = B.Goods_No AND vdp.Customer_ID = A.ToutShop");
                sb.AppendLine(" WHERE B.ShopToutID = @ShopToutID ");

                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                ret = db.ExecuteDataSet(comm);

                ret.DataSetName = "ShopTout";
                ret.Tables[0].TableName = "ShopTout";
                // Only two tables are produced here, and GoodsInfo relates to ShopToutGoodsDetail
                // rather than ShopToutGoods.
                ret.Tables[1].TableName = "ShopToutGoodsDetail";

                //2011-12-12 按选项加打印列
                string printGoodsFields = Generic.GetOptions("BillPrintGoodsFields");
                if (!string.IsNullOrWhiteSpace(printGoodsFields))
                {
                    if (printGoodsFields.IndexOf("Goods_No", StringComparison.OrdinalIgnoreCase) == -1
                        && printGoodsFields.IndexOf("*", StringComparison.OrdinalIgnoreCase) == -1
                        ) printGoodsFields = "Goods.Goods_No," + printGoodsFields;
                    sb.Length = 0;
                    sb.AppendLine(string.Format(" SELECT {0} FROM Goods ", printGoodsFields));
                    sb.AppendLine(" INNER JOIN ShopToutGoods b On Goods.Goods_No = b.Goods_No");
                    sb.AppendLine(" WHERE b.ShopToutID = @ShopToutID");
                    comm = db.GetSqlStringCommand(sb.ToString());
                    db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                    DataTable dtGoodsInfo = db.ExecuteDataSet(comm).Tables[0];
                    dtGoodsInfo.TableName = "GoodsInfo";
                    ret.Tables.Add(dtGoodsInfo.Copy());
                    ret.Relations.Add("Goods_Info", ret.Tables["ShopToutGoodsDetail"].Columns["Goods_No"], ret.Tables["GoodsInfo"].Columns["Goods_No"], false);
                }
                Generic.GetBillPrintCustomerInfoByOption(ret, db, "ShopTout", "ShopToutID", shopToutID, "ToutShop", "OutCustomerInfo", "");
                Generic.GetBillPrintCustomerInfoByOption(ret, db, "ShopTout", "ShopToutID", shopToutID, "TinShop", "InCustomerInfo", "");
            }

            PluginManager.PluginManager pm = new PluginManager.PluginManager();
            pm.PluginPath = HttpContext.Current.Request.PhysicalApplicationPath + "bin\\Enhancement";
            ShopToutExtendObject obj = null;
            if (Directory.Exists(pm.PluginPath))
                obj = (ShopToutExtendObject)pm.GetBaseType(typeof(ShopToutExtendObject).Name);

            if (obj != null && obj.MethodIsOverridden("SelectPrintSizeVerticalByIDExtend", new Type[] { typeof(DataSet), typeof(string) }))
            {
                obj.SelectPrintSizeVerticalByIDExtend(ret, shopToutID);
            }
            return ret;
        }

        /// <summary>
        /// Sets JiZhang = 1 with the user and the server time on the bill, in a short transaction.
        /// transBegin is true only between BeginTransaction and Commit, so a failure after commit
        /// is rethrown without a rollback. An unknown ID updates nothing and raises no error.
        /// </summary>
        public static void JiZhang(string shopToutID, string userNo)
        {
            bool transBegin = false;
            DbTransaction trans = null;

            StringBuilder sb = new StringBuilder();
            sb.Length = 0;
            sb.AppendLine(" UPDATE ShopTOut");
            sb.AppendLine(" SET JiZhang = 1, JiZhangOperator = @UserNo, JiZhangDate = GETDATE()");
            sb.AppendLine(" WHERE ShopTOutID = @ShopTOutID");


            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                try
                {
                    trans = conn.BeginTransaction();
                    transBegin = true;

                    DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                    comm.Connection = conn;
                    comm.Transaction = trans;
                    db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                    db.AddInParameter(comm, "UserNo", DbType.AnsiString, userNo);
                    comm.ExecuteNonQuery();

                    trans.Commit();
                    transBegin = false;
                }
                catch (Exception ex)
                {
                    if (trans != null)
                    {
                        if (transBegin) trans.Rollback();
                    }
                    throw ex;
                }
            }
        }

        /// <summary>
        /// 取得店铺调出通知和店铺调出保存商品的情况
        /// </summary>
        /// <returns></returns>
        public static DataSet SelectShopToutGoodsDetail(string shopApplyOutID, DataSet dsGoods, string shopToutID)
        {
            // Totals the size quantities, per goods, colour and length, of every transfer-out bill
            // that references the request bill, leaving out shopToutID when it is given. When
            // dsGoods has a table, it is uploaded and limits the goods. Example for sizeCount 2:
            // fields ', SUM(S1) As S1, SUM(S2) As S2'.
            DataSet ret = null;
            string conditionGoodsTable = string.Empty;
            StringBuilder sb = new StringBuilder();
            string conditionGoodsString = string.Empty;
            Database db = DatabaseService.NewDatabase();
            int sizeCount = Generic.GetMaxSizeCount();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                if (dsGoods != null)
                {
                    // A DataSet with no tables means there is no goods limit.
                    if (dsGoods.Tables.Count > 0)
                    {
                        conditionGoodsTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsGoods.Tables[0]);
                        conditionGoodsString = string.Format(" AND Exists( SELECT 1 FROM [{0}] WHERE B.Goods_No = Goods_No )", conditionGoodsTable);
                    }
                }

                sb.Length = 0;
                for (int i = 1; i <= sizeCount; i++)
                {
                    sb.AppendFormat(", SUM(S{0}) As S{0}", i.ToString());
                }
                string fields = sb.ToString();

                sb.Length = 0;
                sb.AppendLine(" SELECT B.Goods_No, G.Goods_Name, C.ColorID, GC.Color, C.Long" + fields);
                sb.AppendLine(" FROM ShopTOut A ");
                sb.AppendLine("      INNER JOIN ShopTOutGoods B ON A.ShopTOutID = B.ShopTOutID");
                sb.AppendLine("      INNER JOIN ShopTOutDetail C ON B.ShopTOutGoodsID = C.ShopTOutGoodsID");
                sb.AppendLine("      LEFT  JOIN Goods G ON B.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT  JOIN vGoodsColor GC ON B.Goods_No = GC.Goods_No AND C.ColorID = GC.ColorID");
                sb.AppendLine(" WHERE A.ShopApplyOutID = @ShopApplyOutID " + conditionGoodsString);

                if (!string.IsNullOrEmpty(shopToutID)) sb.AppendLine(" AND A.ShopTOutID <> @ShopTOutID");

                sb.AppendLine(" GROUP BY B.Goods_No, G.Goods_Name, C.ColorID, GC.Color, C.Long");

                DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, shopApplyOutID);
                db.AddInParameter(comm, "ShopTOutID", DbType.AnsiString, shopToutID);

                ret = db.ExecuteDataSet(comm);
            }

            return ret;
        }

        /// <summary>
        /// 返回店铺调出通知单的和店铺调出单的货号尺码差异
        /// </summary>
        public static DataSet GetShopToutAndShopApplyOutDifference(string shopApplyOutID, string shopToutID, DataSet dsData)
        {
            // Compares requested quantities with quantities already sent, per goods, colour,
            // length and size. Q1 comes from the request bill; Q2 from the other transfer-out
            // bills of that request plus the rows in dsData; Q3 = Q1 - Q2. Only rows with non-zero
            // Q3 are returned, and a negative Q3 means more was sent than requested. Example:
            // request 10, other bills 6, current rows 3 give Q1 10, Q2 9, Q3 1.
            DataSet ret = null;

            string conditionListTableName = string.Empty;
            string condListTableNameSz = string.Empty;

            StringBuilder sb = new StringBuilder();
            string sizeFields = Generic.GetListSizeString(true);

            string shopApplyOutTable = Generic.GetTempTableName();
            string shopApplyOutTableSized = Generic.GetTempTableName();
            string shopToutTable = Generic.GetTempTableName();
            string shopToutTableSized = Generic.GetTempTableName();

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                // dsData's first table goes through the same GetColDataFromSize step as the bill
                // rows. Its result is then read as Goods_No, ColorID, Long, Size and Quantity.
                if (dsData != null)
                    conditionListTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsData.Tables[0]);

                //申请单
                sb.Length = 0;
                sb.AppendLine(" SELECT B.Goods_No, C.ColorID, C.Long, " + sizeFields);
                sb.AppendLine(" INTO " + shopApplyOutTableSized);
                sb.AppendLine(" FROM ShopApplyOut A");
                sb.AppendLine("     INNER JOIN ShopApplyOutGoods B ON A.ShopApplyOutID = B.ShopApplyOutID");
                sb.AppendLine("     INNER JOIN ShopApplyOutDetail C ON B.ShopApplyOutGoodsID = C.ShopApplyOutGoodsID");
                sb.AppendLine(" WHERE A.ShopApplyOutID = @ShopApplyOutID");

                DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, shopApplyOutID);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                Generic.GetColDataFromSize(db, conn, shopApplyOutTableSized, shopApplyOutTable);

                //店铺调出单子项
                sb.Length = 0;
                sb.AppendLine(" SELECT B.Goods_No, C.ColorID, C.Long, " + sizeFields);
                sb.AppendLine(" INTO " + shopToutTableSized);
                sb.AppendLine(" FROM ShopTout A");
                sb.AppendLine("     INNER JOIN ShopToutGoods B ON A.ShopToutID = B.ShopToutID");
                sb.AppendLine("     INNER JOIN ShopToutDetail C ON B.ShopToutGoodsID = C.ShopToutGoodsID");
                sb.AppendLine(" WHERE A.ShopApplyOutID = @ShopApplyOutID");
                if (!string.IsNullOrEmpty(shopToutID))
                    sb.AppendLine("  AND A.ShopTOutID <> @ShopToutID");
                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, shopApplyOutID);
                db.AddInParameter(comm, "ShopToutID", DbType.AnsiString, shopToutID);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                Generic.GetColDataFromSize(db, conn, shopToutTableSized, shopToutTable);


                //条件列表
                if (!string.IsNullOrEmpty(conditionListTableName))
                {
                    condListTableNameSz = Generic.GetTempTableName();
                    Generic.GetColDataFromSize(db, conn, conditionListTableName, condListTableNameSz);
                }

                string groupTable = Generic.GetTempTableName();
                string allTable = Generic.GetTempTableName();


                sb.Length = 0;
                // allTable takes its column types from this SELECT INTO, with Q2 as INT. The later
                // inserts add sent quantities with Q1 set to 0.
                sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, Quantity As Q1, CAST(0 AS INT) As Q2");
                sb.AppendLine(" INTO " + allTable);
                sb.AppendLine(" FROM " + shopApplyOutTable);

                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();


                sb.Length = 0;
                sb.AppendLine(" INSERT INTO " + allTable + "( Goods_No, ColorID, Long, Size, Q1, Q2 )");
                sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, 0 As Q1, Quantity As Q2");
                sb.AppendLine(" FROM " + shopToutTable);
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                if (!string.IsNullOrEmpty(condListTableNameSz))
                {
                    sb.Length = 0;
                    sb.AppendLine(" INSERT INTO " + allTable + "( Goods_No, ColorID, Long, Size, Q1, Q2 )");
                    sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, 0 As Q1, Quantity As Q2");
                    sb.AppendLine(" FROM " + condListTableNameSz);
                    comm = db.GetSqlStringCommand(sb.ToString());
                    comm.Connection = conn;
                    comm.ExecuteNonQuery();
                }

                sb.Length = 0;
                sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, SUM(Q1) As Q1, SUM(Q2) As Q2, SUM(Q1) - SUM(Q2) As Q3");
                sb.AppendLine(" INTO " + groupTable);
                sb.AppendLine(" FROM " + allTable);
                sb.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
                // HAVING drops combinations where the sent quantity equals the requested quantity.
                sb.AppendLine(" HAVING SUM(Q1) - SUM(Q2) <> 0");
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                sb.Length = 0;
                sb.AppendLine(" SELECT A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size, A.Q1, A.Q2, A.Q3");
                sb.AppendLine(" FROM " + groupTable + " A ");
                sb.AppendLine("     LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("     LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");

                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                ret = db.ExecuteDataSet(comm);
            }
            return ret;
        }

        /// <summary>
        /// Returns true when the request bill has a non-zero quantity for that goods, colour,
        /// length and size column. sizeFieldName is a column name, not a value: it is wrapped in
        /// brackets with every ']' doubled, so it stays one quoted identifier, e.g. 'S3' gives
        /// [S3]. Null is treated as empty, and a name that matches no column makes the query fail.
        /// </summary>
        public static bool ShopApplyOutExistGoodsColorLongSize(string shopApplyOutID, string goods_no, string colorId, string slong, string sizeFieldName)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            sb.Length = 0;
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM ShopApplyOut A ");
            sb.AppendLine("      INNER JOIN ShopApplyOutGoods B ON A.ShopApplyOutID = B.ShopApplyOutID ");
            sb.AppendLine("      INNER JOIN ShopApplyOutDetail C ON B.ShopApplyOutGoodsID = C.ShopApplyOutGoodsID ");
            sb.AppendLine(" WHERE A.ShopApplyOutID = @ShopApplyOutID");
            sb.AppendLine("   AND B.Goods_No = @Goods_No");
            sb.AppendLine("   AND C.ColorID = @ColorID");
            sb.AppendLine("   AND C.Long = @Long");
            sb.AppendFormat("   AND ISNULL(C.[{0}],0) <> 0 ", (sizeFieldName ?? string.Empty).Replace("]", "]]"));

            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, shopApplyOutID);
            db.AddInParameter(comm, "Goods_No", DbType.AnsiString, goods_no);
            db.AddInParameter(comm, "ColorID", DbType.AnsiString, colorId);
            db.AddInParameter(comm, "Long", DbType.AnsiString, slong);

            int count = DataConvert.ToInt(db.ExecuteScalar(comm));
            return count > 0;
        }
        /// <summary>
        /// Returns true when the request bill has at least one goods row for goods_no, whatever its
        /// quantities are.
        /// </summary>
        public static bool ShopApplyOutExistGoods(string shopApplyOutID, string goods_no)
        {
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            sb.Length = 0;
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM ShopApplyOut A ");
            sb.AppendLine("      INNER JOIN ShopApplyOutGoods B ON A.ShopApplyOutID = B.ShopApplyOutID ");
            sb.AppendLine(" WHERE A.ShopApplyOutID = @ShopApplyOutID");
            sb.AppendLine("   AND B.Goods_No = @Goods_No");

            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "ShopApplyOutID", DbType.AnsiString, shopApplyOutID);
            db.AddInParameter(comm, "Goods_No", DbType.AnsiString, goods_no);

            int count = DataConvert.ToInt(db.ExecuteScalar(comm));
            return count > 0;
        }

        /// <summary>
        /// Label listing for a bill: the scanned labels, plus one unlabeled row per goods, colour,
        /// length and size whose bill quantity exceeds the scanned quantity. Prices come from the
        /// bill's goods row, and DpPrice comes from the goods list price.
        /// </summary>
        public static DataSet SelectGoodsLabelDataByID(string id)
        {
            DataSet ret = null;

            StringBuilder sb = new StringBuilder();
            int sizeCount = Generic.GetMaxSizeCount();
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                //建明细表
                string tempTable = Generic.GetBillSizeVerticalTable(db, conn, null, "ShopTout", "ShopToutGoods", "ShopToutDetail", "ShopToutID", "ShopToutGoodsID", id, sizeCount);

                //生成标签临时表
                string LabelTable = GoodsLabel.GetBillGoodsLabelDetail(db, conn, null, GoodsLabel.GetGoodsLabelBillName(GoodsLabel.GoodsLabelBill.ShopToutLabelBill), id);


                sb.Length = 0;
                // Label quantities are added to the bill's vertical table as negatives, so summing
                // leaves what is still unscanned. Example: bill quantity 5 and labels totalling 3
                // give 5 + (-3) = 2, so a row with LabelNo '' and Quantity 2 is added. When scans
                // reach or exceed the bill quantity, no row is added.
                sb.AppendLine(" INSERT INTO [" + tempTable + "]( Goods_No, ColorID, Long, Size, Quantity )");
                sb.AppendLine(" SELECT Goods_No, ColorID, Long, Size, -1 * ISNULL(Quantity,0)");
                sb.AppendLine(" FROM [" + LabelTable + "]");
                DbCommand comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();


                sb.Length = 0;
                sb.AppendLine(" INSERT INTO [" + LabelTable + "]( LabelNo, ScanTime, Goods_No, ColorID, Long, Size, Quantity )");
                sb.AppendLine(" SELECT '' As LabelNo, NULL, Goods_No, ColorID, Long, Size, SUM(Quantity) As Quantity");
                sb.AppendLine(" FROM [" + tempTable + "]");
                sb.AppendLine(" GROUP BY Goods_No, ColorID, Long, Size");
                sb.AppendLine(" HAVING SUM(Quantity) > 0");
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();


                sb.Length = 0;
                // The four price columns are added to the label table as nullable Numeric(18,4)
                // before they are filled.
                sb.AppendLine(" ALTER TABLE [" + LabelTable + "] ADD DpPrice Numeric(18,4) NULL");
                sb.AppendLine(" ALTER TABLE [" + LabelTable + "] ADD UnitPrice Numeric(18,4) NULL");
                sb.AppendLine(" ALTER TABLE [" + LabelTable + "] ADD BalancePrice Numeric(18,4) NULL");
                sb.AppendLine(" ALTER TABLE [" + LabelTable + "] ADD InPrice Numeric(18,4) NULL");
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                comm.ExecuteNonQuery();


                sb.Length = 0;
                // Prices are matched on Goods_No alone. The WHERE on B filters out label rows
                // whose goods is not on this bill, so those rows keep NULL prices.
                sb.AppendLine(" UPDATE A SET UnitPrice = ISNULL(B.UnitPrice,0), DpPrice = ISNULL(G.UnitPrice,0)");
                sb.AppendLine("        , BalancePrice = ISNULL(B.BalancePrice,0), InPrice = ISNULL(B.InPrice,0) ");
                sb.AppendLine(" FROM [" + LabelTable + "] A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN ShopToutGoods B ON A.Goods_No = B.Goods_No");
                sb.AppendLine(" WHERE B.ShopToutID = @ShopToutID");
                comm = db.GetSqlStringCommand(sb.ToString());
                db.AddInParameter(comm, "@ShopToutID", DbType.AnsiString, id);
                comm.Connection = conn;
                comm.ExecuteNonQuery();

                sb.Length = 0;
                sb.AppendLine(" SELECT A.LabelNo, A.Goods_No, G.Goods_Name, A.ColorID, GC.Color, A.Long, A.Size, GS.FieldName, A.Quantity,");
                sb.AppendLine("        A.DpPrice, A.UnitPrice, A.BalancePrice, A.InPrice, A.ScanTime ");
                sb.AppendLine(" FROM [" + LabelTable + "] A");
                sb.AppendLine("      LEFT JOIN Goods G ON A.Goods_No = G.Goods_No");
                sb.AppendLine("      LEFT JOIN vGoodsColor GC ON A.Goods_No = GC.Goods_No AND A.ColorID = GC.ColorID");
                sb.AppendLine("      LEFT JOIN vGoodsSize GS ON A.Goods_No = GS.Goods_No AND A.Size = GS.Size");
                comm = db.GetSqlStringCommand(sb.ToString());
                comm.Connection = conn;
                ret = db.ExecuteDataSet(comm);
                ret.Tables[0].TableName = "GoodsLabel";
            }

            return ret;
        }

        /// <summary>
        /// Lists posted delivery rows filtered by the condition rows colorid, seltinshop,
        /// seltoutshop, goods_no and m_goods_no. The shop filter applies only when both shops are
        /// given, and then accepts deliveries to either one. Quantity is the sum of the size
        /// columns, and the two price columns come out swapped: BalancePrice as UnitPrice and
        /// UnitPrice as BalancePrice.
        /// </summary>
        public static DataSet GetShopOutData(DataSet dsCondition)
        {
            DbCommand comm;

            string sizeFieldsSum = "0";

            int sizeCount = Generic.GetMaxSizeCount();
            StringBuilder sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();

            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                try
                {
                    string colorId = string.Empty;

                    string sTinShop = string.Empty;
                    string sToutShop = string.Empty;
                    string goods_no = string.Empty;
                    string tempTable = string.Empty;
                    string conditionTempTable = DatabaseService.DataTableToSqlTmpTable(db, conn, dsCondition.Tables[0]);
                    foreach (DataRow row in dsCondition.Tables[0].Rows)
                    {
                        switch (row["ID"].ToString().Trim().ToLower())
                        {
                            case "colorid":
                                colorId = row["DATA"].ToString();
                                break;
                            case "seltinshop":
                                sTinShop = row["DATA"].ToString();
                                break;
                            case "seltoutshop":
                                sToutShop = row["DATA"].ToString();
                                break;
                            case "goods_no":
                                goods_no = row["DATA"].ToString();
                                break;
                            // All m_goods_no rows are copied to a goods table once, on the first
                            // such row. The SQL compares ID with 'm_Goods_no', so the column's
                            // collation decides whether letter case matters.
                            case "m_goods_no":
                                if (string.IsNullOrEmpty(tempTable))
                                {
                                    tempTable = DatabaseService.NewTempTableName();
                                    sb.Clear();
                                    sb.AppendLine("SELECT A.Data AS Goods_No ");
                                    sb.AppendLine("     INTO " + tempTable);
                                    sb.AppendLine("FROM " + conditionTempTable + " A ");
                                    sb.AppendLine("WHERE ID = 'm_Goods_no'");
                                    comm = db.GetSqlStringCommand(sb.ToString());
                                    comm.Connection = conn;
                                    comm.ExecuteNonQuery();
                                }
                                break;
                        }
                    }

                    for (int i = 1; i <= sizeCount; i++)
                    {
                        sizeFieldsSum += string.Format("+ISNULL(S{0},0)", i.ToString());
                    }
                    sb.Clear();
                    sb.AppendLine("SELECT '出货' AS BillType, Mode AS PriceType, A.DeliveryID AS BillID, A.Manual_ID, Delivery_Date AS BillDate ");
                    // SizeField.GetSizeField supplies the size columns. For sizeCount 2 the
                    // Quantity expression is '0+ISNULL(S1,0)+ISNULL(S2,0)'.
                    sb.AppendFormat("    , B.Goods_No, C.ColorID, D.Color, C.Long, {0}, ({1}) AS Quantity  \n", SizeField.GetSizeField(sizeCount, string.Empty, string.Empty), sizeFieldsSum);
                    sb.AppendLine("      ,B.Discount, B.BalancePrice AS UnitPrice, B.UnitPrice AS BalancePrice, A.Remark");
                    sb.AppendLine("FROM Delivery A ");
                    sb.AppendLine("INNER JOIN DeliveryGoods B ON A.DeliveryID = B.DeliveryID ");
                    sb.AppendLine("INNER JOIN DeliveryDetail C ON B.DeliveryGoodsID = C.DeliveryGoodsID ");
                    sb.AppendLine("INNER JOIN vGoodsColor D ON B.Goods_No = D.Goods_No AND C.ColorID = D.ColorID ");
                    sb.AppendLine("WHERE A.Posted = 1 ");
                    if (!string.IsNullOrEmpty(sTinShop) && !string.IsNullOrEmpty(sToutShop)) sb.Append(" AND A.Customer_ID in (@TinShop,@ToutShop)");
                    if (!string.IsNullOrEmpty(goods_no)) sb.AppendLine(" AND B.Goods_No = @Goods_No");
                    if (!string.IsNullOrEmpty(colorId)) sb.AppendLine(" AND C.ColorID = @ColorID");
                    if (!string.IsNullOrEmpty(tempTable)) sb.AppendLine(" AND EXISTS(SELECT 1 FROM " + tempTable + " G WHERE B.Goods_No = G.Goods_No)");


                    comm = db.GetSqlStringCommand(sb.ToString());
                    // Every parameter is bound, including those whose clause was not added to the
                    // query.
                    db.AddInParameter(comm, "TinShop", DbType.AnsiString, sTinShop);
                    db.AddInParameter(comm, "ToutShop", DbType.AnsiString, sToutShop);
                    db.AddInParameter(comm, "Goods_No", DbType.AnsiString, goods_no);
                    db.AddInParameter(comm, "ColorID", DbType.AnsiString, colorId);
                    comm.Connection = conn;
                    DataSet dsResult = db.ExecuteDataSet(comm);
                    return dsResult;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
