/*
 * Links scanned goods labels to bills through GoodsLabelBill and updates the labels that belong to
 * a bill. A bill kind from the enum can be turned into the AccBillType text. That text, together
 * with the bill number, keys every insert, update, delete and detail query here. All methods run
 * on the caller's connection and transaction, so saving links and changing label fields can commit
 * together.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 商品条码标签及其所属单据(GoodsLabelBill)
    /// </summary>
    public class GoodsLabel
    {
        /// <summary>
        /// After GetGoodsLabelBillName strips the suffix, member names are stored as bill types, so
        /// renaming a member changes the AccBillType value that is written and searched.
        /// </summary>
        public enum GoodsLabelBill
        {
            ShopToutLabelBill,
            ShopTinLabelBill
        }

        /// <summary>
        /// 标签状态: 在途
        /// </summary>
        public const int LabelStatus_ForWay = 2;

        public static string GetGoodsLabelBillName(GoodsLabelBill labelBill)
        {
            // Example: ShopToutLabelBill becomes ShopTout, and ShopTinLabelBill becomes ShopTin.
            return labelBill.ToString().Replace("LabelBill", "");
        }

        /// <summary>
        /// 保存单据的标签(LabelNo, CartonMark),修改时先删除原有的
        /// </summary>
        public static void SaveGoodsLabelForBill(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo, DataTable dtLabel, bool isModify)
        {
            // Deleting first makes a resave replace the bill's label links instead of adding a
            // second copy of each.
            if (isModify) DeleteGoodsLabelForBill(db, conn, trans, labelBillName, billNo);
            // Each row becomes its own INSERT, and UpdateTime takes the database server's current
            // time.
            foreach (DataRow row in dtLabel.Rows)
            {
                DbCommand comm = db.GetSqlStringCommand("INSERT INTO GoodsLabelBill (LabelNo, AccBillType, AccBillNo, CartonMark, UpdateTime) VALUES (@LabelNo, @AccBillType, @AccBillNo, @CartonMark, GETDATE())");
                db.AddInParameter(comm, "LabelNo", DbType.AnsiString, row["LabelNo"]);
                db.AddInParameter(comm, "AccBillType", DbType.AnsiString, labelBillName);
                db.AddInParameter(comm, "AccBillNo", DbType.AnsiString, billNo);
                // CartonMark is optional in the input table; when the column is absent, null is
                // passed for every row.
                db.AddInParameter(comm, "CartonMark", DbType.AnsiString, dtLabel.Columns.Contains("CartonMark") ? row["CartonMark"] : null);
                comm.Connection = conn;
                comm.Transaction = trans;
                comm.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets Status on every label linked to the bill, for example to LabelStatus_ForWay.
        /// </summary>
        public static void UpdateGoodsLabelStatusByBill(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo, int status)
        {
            UpdateGoodsLabelByBill(db, conn, trans, labelBillName, billNo, "Status", status);
        }

        public static void UpdateGoodsLabelCustomerByBill(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo, string customerID)
        {
            UpdateGoodsLabelByBill(db, conn, trans, labelBillName, billNo, "Customer_ID", customerID);
        }

        public static void UpdateGoodsLabelPositionByBill(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo, int position)
        {
            UpdateGoodsLabelByBill(db, conn, trans, labelBillName, billNo, "Position", position);
        }

        /// <summary>
        /// Shared by the three public updates. fieldName is written into the SQL text, and only the
        /// literal column names Status, Customer_ID and Position are passed from this class. Every
        /// GoodsLabel row joined to one of the bill's link rows is changed.
        /// </summary>
        private static void UpdateGoodsLabelByBill(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo, string fieldName, object value)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("UPDATE L SET " + fieldName + " = @Value");
            sb.AppendLine("FROM GoodsLabel L");
            sb.AppendLine("     INNER JOIN GoodsLabelBill B ON B.LabelNo = L.LabelNo");
            sb.AppendLine("WHERE B.AccBillType = @AccBillType AND B.AccBillNo = @AccBillNo");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            // An int value is sent as Int32 and anything else as AnsiString. Status and Position
            // pass ints, while Customer_ID passes the customer string.
            db.AddInParameter(comm, "Value", value is int ? DbType.Int32 : DbType.AnsiString, value);
            db.AddInParameter(comm, "AccBillType", DbType.AnsiString, labelBillName);
            db.AddInParameter(comm, "AccBillNo", DbType.AnsiString, billNo);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes only the link rows; the GoodsLabel rows themselves remain.
        /// </summary>
        public static void DeleteGoodsLabelForBill(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo)
        {
            DbCommand comm = db.GetSqlStringCommand("DELETE FROM GoodsLabelBill WHERE AccBillType = @AccBillType AND AccBillNo = @AccBillNo");
            db.AddInParameter(comm, "AccBillType", DbType.AnsiString, labelBillName);
            db.AddInParameter(comm, "AccBillNo", DbType.AnsiString, billNo);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
        }

        /// <summary>
        /// 单据标签明细(LabelNo, ScanTime, Goods_No, ColorID, Long, Size, Quantity),返回表名
        /// </summary>
        public static string GetBillGoodsLabelDetail(Database db, DbConnection conn, DbTransaction trans, string labelBillName, string billNo)
        {
            // SELECT INTO creates the result table, so the name must not exist yet. Each linked
            // label becomes one row with Quantity 1 and the link's UpdateTime as ScanTime, so
            // summing Quantity counts labels.
            string tableName = Generic.GetTempTableName();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SELECT B.LabelNo, B.UpdateTime AS ScanTime, L.Goods_No, L.ColorID, L.Long, L.Size, 1 AS Quantity");
            sb.AppendLine("INTO [" + tableName + "]");
            sb.AppendLine("FROM GoodsLabelBill B");
            sb.AppendLine("     INNER JOIN GoodsLabel L ON L.LabelNo = B.LabelNo");
            sb.AppendLine("WHERE B.AccBillType = @AccBillType AND B.AccBillNo = @AccBillNo");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "AccBillType", DbType.AnsiString, labelBillName);
            db.AddInParameter(comm, "AccBillNo", DbType.AnsiString, billNo);
            comm.Connection = conn;
            comm.Transaction = trans;
            comm.ExecuteNonQuery();
            return tableName;
        }
    }
}
