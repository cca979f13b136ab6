/*
 * Posts a shop transfer-out or transfer-in bill and applies its size quantities to channel stock,
 * all inside a transaction supplied by the caller. The bill type chosen at construction picks the
 * table, key column, shop column and the sign applied to stock. Post marks the bill and fails if
 * it is missing or already posted; WriteStock then adds or subtracts the bill's per-size totals.
 * Both commands run on the transaction's connection, so the caller commits or rolls back the pair
 * together.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 审核单据的类型: 店铺调出(出调出渠道的库存), 店铺调入(入调入渠道的库存)
    /// </summary>
    public enum PostBillType
    {
        IOStockShopTout,
        IOStockShopTin
    }

    /// <summary>
    /// 审核单据并写库存(在调用者的事务中)
    /// </summary>
    public class PostBill
    {
        /// <summary>
        /// Commands borrow this transaction's Connection, so that connection must be open and the
        /// transaction not yet committed when Post or WriteStock runs.
        /// </summary>
        private readonly DbTransaction trans;
        private readonly string userNo;
        private readonly string tableName;
        private readonly string keyField;
        private readonly string shopField;
        private readonly int sign;

        public PostBill(DbTransaction trans, PostBillType billType, string userNo)
        {
            this.trans = trans;
            this.userNo = userNo;
            // Example: IOStockShopTout gives table ShopTout, key ShopToutID, shop column ToutShop
            // and sign -1. IOStockShopTin gives ShopTin, ShopTinID, TinShop and +1.
            bool isOut = billType == PostBillType.IOStockShopTout;
            tableName = isOut ? "ShopTout" : "ShopTin";
            keyField = tableName + "ID";
            shopField = isOut ? "ToutShop" : "TinShop";
            sign = isOut ? -1 : 1;
        }

        /// <summary>
        /// 置审核标记、审核人和日期;单据不存在或已审核时报错
        /// </summary>
        public int Post(string billID)
        {
            Database db = DatabaseService.NewDatabase();
            // The ISNULL(Posted,0) = 0 guard makes a second post update nothing, and the count
            // check below turns that into an exception.
            DbCommand comm = db.GetSqlStringCommand("UPDATE [" + tableName + "] SET Posted = 1, PostUser = @UserNo, PostedDate = GETDATE() WHERE [" + keyField + "] = @BillID AND ISNULL(Posted,0) = 0");
            db.AddInParameter(comm, "UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(comm, "BillID", DbType.AnsiString, billID);
            comm.Connection = trans.Connection;
            comm.Transaction = trans;
            int count = comm.ExecuteNonQuery();
            if (count == 0) throw new Exception(string.Format("单据[{0}]不存在或已审核!", billID));
            return count;
        }

        /// <summary>
        /// 按单据尺码明细增减渠道库存(Stock)
        /// </summary>
        public void WriteStock(string billID)
        {
            // Generic.GetMaxSizeCount gives the number of size columns S1..Sn, and both generated
            // lists below use that count.
            int sizeCount = Generic.GetMaxSizeCount();
            // Shared FROM/JOIN/WHERE text covering bill header A, goods lines B and size details
            // C, limited to one bill. The insert appends AND NOT EXISTS to it, and the update's
            // subquery appends GROUP BY.
            string join = string.Format("FROM [{0}] A INNER JOIN [{0}Goods] B ON A.[{1}] = B.[{1}] INNER JOIN [{0}Detail] C ON B.[{0}GoodsID] = C.[{0}GoodsID] WHERE A.[{1}] = @BillID", tableName, keyField);
            StringBuilder sums = new StringBuilder();
            StringBuilder sets = new StringBuilder();
            // Example with three sizes: sums becomes ", SUM(ISNULL(C.S1,0)) AS S1, ... AS S3", and
            // sets becomes "S.S1 = ISNULL(S.S1,0) + @Sign * D.S1, S.S2 = ..., S.S3 = ...".
            for (int i = 1; i <= sizeCount; i++)
            {
                sums.AppendFormat(", SUM(ISNULL(C.S{0},0)) AS S{0}", i);
                sets.AppendFormat("{0}S.S{1} = ISNULL(S.S{1},0) + @Sign * D.S{1}", i == 1 ? "" : ", ", i);
            }

            StringBuilder sb = new StringBuilder();
            // Stock rows are created first for any shop, goods, colour and length combination that
            // lacks one. Without them, the inner join in the UPDATE below would skip those
            // combinations.
            sb.AppendLine("INSERT INTO Stock (Customer_ID, Goods_No, ColorID, Long)");
            sb.AppendLine("SELECT DISTINCT A.[" + shopField + "], B.Goods_No, C.ColorID, C.Long " + join);
            sb.AppendLine("  AND NOT EXISTS (SELECT 1 FROM Stock S WHERE S.Customer_ID = A.[" + shopField + "] AND S.Goods_No = B.Goods_No AND S.ColorID = C.ColorID AND S.Long = C.Long)");
            // Example: a transfer-out whose details hold S1 = 2 and S1 = 3 for the same
            // combination totals D.S1 = 5, so a stock S1 of 10 becomes 10 + (-1 * 5) = 5. A null
            // stock cell counts as 0.
            sb.AppendLine("UPDATE S SET " + sets);
            sb.AppendLine("FROM Stock S");
            sb.AppendLine("     INNER JOIN ( SELECT A.[" + shopField + "] AS Customer_ID, B.Goods_No, C.ColorID, C.Long" + sums + " " + join);
            sb.AppendLine("                  GROUP BY A.[" + shopField + "], B.Goods_No, C.ColorID, C.Long");
            sb.AppendLine("     ) D ON S.Customer_ID = D.Customer_ID AND S.Goods_No = D.Goods_No AND S.ColorID = D.ColorID AND S.Long = D.Long");
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "BillID", DbType.AnsiString, billID);
            db.AddInParameter(comm, "Sign", DbType.Int32, sign);
            comm.Connection = trans.Connection;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
        }
    }
}
