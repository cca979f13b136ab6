/*
 * Posts a shop transfer-in bill inside the caller's transaction. It marks the bill posted, adds
 * the bill's size quantities to the receiving shop's stock, and then restamps PostedDate.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 店铺调入(渠道调入)
    /// </summary>
    public class ShopLoadIn
    {
        /// <summary>
        /// 在调用者的事务中审核调入单: 审核标记、日期,库存入调入渠道
        /// </summary>
        public static int Post(string shopTinID, string userNo, Database db, DbConnection conn, DbTransaction trans)
        {
            PostBill post = new PostBill(trans, PostBillType.IOStockShopTin, userNo);
            // Posting first makes a missing or already posted bill throw before any stock changes.
            // The returned count comes from this step.
            int returnValue = post.Post(shopTinID);
            post.WriteStock(shopTinID);
            Commons.UpdatePostDateByFullTimeFormat(db, conn, trans, "ShopTin", "ShopTinID", shopTinID);
            return returnValue;
        }
    }
}
