/*
 * Builds the run's database and host once, in TestDatabase's static constructor, and gives the
 * tests helpers to seed and query it. The constructor deletes leftover tests.db files, creates the
 * database, runs Schema.sql and seeds size class C1 (S, M and L in columns S1–S3), goods G1 and G2
 * with one colour each, and user u1 with rights. It then sets the AppDomain data that HttpContext
 * needs and creates the central platform server from the CentralAPIUrl setting. Because all tests
 * share this state, parallel test runs are turned off for the assembly.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Web;
using System.Web.Hosting;
using CentralPlatform;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// The request of the host: the application at "/" in AppPath, virtual paths mapped into it
    /// </summary>
    public class AppWorkerRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// The virtual root "/" maps to AppPath, with ShopTout.aspx as the page, an empty query
        /// string and the output discarded.
        /// </summary>
        public AppWorkerRequest() : base("/", TestDatabase.AppPath, "ShopTout.aspx", "", TextWriter.Null)
        {
        }

        public override string MapPath(string path)
        {
            // Leading slashes are trimmed because Path.Combine returns a rooted second path
            // unchanged; "/bin/Enhancement" thus becomes AppPath plus "bin/Enhancement".
            return Path.Combine(TestDatabase.AppPath, path.TrimStart('/'));
        }
    }

    /// <summary>
    /// The host's part for the tests: a new database from the schema with sizes, goods and a user,
    /// the central platform stand-in, HttpContext.Current as ASP.NET sets it, and bills made through ShopTout.Save.
    /// </summary>
    public static class TestDatabase
    {
        /// <summary>
        /// Trims and then adds one separator, so AppPath always ends in exactly one, which the
        /// tests rely on when they append "bin\\Enhancement".
        /// </summary>
        public static readonly string AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        public static readonly Database Db;
        public static readonly CentralPlatformServer CentralServer;

        static TestDatabase()
        {
            // Old database files go first so each run starts from the schema alone.
            foreach (string file in Directory.GetFiles(AppPath, "tests.db*")) File.Delete(file);
            Db = DatabaseService.NewDatabase();
            Exec(File.ReadAllText(Path.Combine(AppPath, "Schema", "Schema.sql")));
            Exec(@"INSERT INTO DictSize VALUES ('C1', 'S', 'S1', 1) INSERT INTO DictSize VALUES ('C1', 'M', 'S2', 2) INSERT INTO DictSize VALUES ('C1', 'L', 'S3', 3)
                   INSERT INTO Goods (Goods_No, Goods_Name, Size_Class, UnitPrice) VALUES ('G1', N'衬衫', 'C1', 100)
                   INSERT INTO Goods (Goods_No, Goods_Name, Size_Class, UnitPrice) VALUES ('G2', N'长裤', 'C1', 200)
                   INSERT INTO GoodsColor VALUES ('G1', '01', N'白色') INSERT INTO GoodsColor VALUES ('G2', '02', N'黑色')
                   INSERT INTO [Right] VALUES ('u1', N'张三') INSERT INTO RightCust VALUES ('u1', N'全部') INSERT INTO RightCustEdit VALUES ('u1', N'全部')
                   INSERT INTO UserRight VALUES ('u1', 'ShowDpPrice') INSERT INTO UserRight VALUES ('u1', 'ShopLoadOutShowBalancePrice')");
            // The application path and virtual path are stored in the AppDomain data, where
            // ASP.NET's runtime looks them up, before SetHttpContext builds a context.
            AppDomain.CurrentDomain.SetData(".appPath", AppPath);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            // Tests read CentralServer.Received to see the requests that were sent.
            CentralServer = new CentralPlatformServer(ConfigurationManager.AppSettings["CentralAPIUrl"]);
        }

        public static void SetHttpContext()
        {
            // Each call replaces HttpContext.Current with a new context over an AppWorkerRequest.
            HttpContext.Current = new HttpContext(new AppWorkerRequest());
        }

        public static int Exec(string sql)
        {
            // Each call opens and disposes its own connection and returns the affected row count.
            using (DbConnection conn = Db.CreateConnection())
            {
                conn.Open();
                DbCommand comm = Db.GetSqlStringCommand(sql);
                comm.Connection = conn;
                return comm.ExecuteNonQuery();
            }
        }

        public static DataTable Table(string sql)
        {
            // Only the first result table is returned.
            return Db.ExecuteDataSet(Db.GetSqlStringCommand(sql)).Tables[0];
        }

        public static object Scalar(string sql)
        {
            // Returns the first column of the first row.
            return Db.ExecuteScalar(Db.GetSqlStringCommand(sql));
        }

        /// <summary>
        /// A shop (渠道) with its accounting parent; agents give 补货 at half the tag price
        /// </summary>
        public static void AddShop(string customerID, string mathod, string parentID)
        {
            // A null parentID becomes SQL NULL, otherwise it is quoted. Every shop gets the name
            // "<id> name", the Abbrev "<id> abv" and BuDiscount 0.5, which the tests match, e.g.
            // "SB1 abv".
            Exec(string.Format("INSERT INTO Customer (Customer_ID, Customer_Na, Abbrev, Mathod, AccountCustomer_ID, BuDiscount) VALUES ('{0}', '{0} name', '{0} abv', N'{1}', {2}, 0.5)",
                customerID, mathod, parentID == null ? "NULL" : "'" + parentID + "'"));
        }

        public static void SetShopOption(string customerID, string optionName)
        {
            // Stores option value '1' for the customer under scope 'Customer'.
            Exec(string.Format("INSERT INTO ChannelOptions VALUES ('Customer', '{0}', '{1}', '1')", customerID, optionName));
        }

        /// <summary>
        /// An apply-out notice: G1 colour 01 sizes 2/2/2
        /// </summary>
        public static void AddApplyOut(string applyOutID, string toutShop, string tinShop, string orderID)
        {
            // The notice line ID is the notice number plus 0001, with quantity 6 = 2+2+2; a null
            // orderID becomes SQL NULL.
            Exec(string.Format(@"INSERT INTO ShopApplyOut (ShopApplyOutID, ToutShop, TinShop, OrderID) VALUES ('{0}', '{1}', '{2}', {3})
                INSERT INTO ShopApplyOutGoods VALUES ('{0}0001', '{0}', 'G1', 6) INSERT INTO ShopApplyOutDetail (ShopApplyOutGoodsID, ColorID, Long, S1, S2, S3) VALUES ('{0}0001', '01', '', 2, 2, 2)",
                applyOutID, toutShop, tinShop, orderID == null ? "NULL" : "'" + orderID + "'"));
        }

        /// <summary>
        /// A new bill saved through ShopTout.Save: G1 colour 01 sizes 1/2/3 at 100 (in 90), G2 colour 02 sizes 1/1/0 at 200 (in 180), one address, given labels
        /// </summary>
        public static string NewBill(string toutShop, string tinShop, string applyOutID, params string[] labels)
        {
            return ShopTout.Save(NewBillData(toutShop, tinShop, applyOutID, labels), false, "", "u1");
        }

        public static DataSet NewBillData(string toutShop, string tinShop, string applyOutID, params string[] labels)
        {
            // SelectByID("") gives the bill tables with their columns but no rows, so a master row
            // is added and then filled.
            DataSet ds = ShopTout.SelectByID("");
            ds.Tables["ShopTout"].Rows.Add(ds.Tables["ShopTout"].NewRow());
            DataRow master = ds.Tables["ShopTout"].Rows[0];
            master["ToutShop"] = toutShop;
            master["TinShop"] = tinShop;
            master["ShopApplyOutID"] = applyOutID;
            master["Tout_Date"] = DateTime.Today;
            master["LoadOutMode"] = "补货";
            master["LoadInMode"] = "补货";
            master["Operator"] = "u1";
            // Goods IDs "1" and "2" only tie each detail row to its line; Save replaces them.
            AddGoods(ds, "1", "G1", "01", 1, 2, 3, 100m, 90m);
            AddGoods(ds, "2", "G2", "02", 1, 1, 0, 200m, 180m);
            ds.Tables["ShopLoadOutAddress"].Rows.Add(ds.Tables["ShopLoadOutAddress"].NewRow());
            ds.Tables["ShopLoadOutAddress"].Rows[0]["Consignee"] = "Li";
            // Each label is inserted into GoodsLabel as G1 colour 01 size M and listed in this
            // table, from which Save links it to the bill in GoodsLabelBill.
            DataTable dtLabel = ds.Tables.Add("GoodsLabel");
            dtLabel.Columns.Add("LabelNo");
            foreach (string label in labels)
            {
                Exec(string.Format("INSERT INTO GoodsLabel (LabelNo, Goods_No, ColorID, Long, Size) VALUES ('{0}', 'G1', '01', '', 'M')", label));
                dtLabel.Rows.Add(label);
            }
            return ds;
        }

        public static void AddGoods(DataSet ds, string goodsID, string goodsNo, string colorID, int s1, int s2, int s3, decimal price, decimal inPrice)
        {
            ds.Tables["ShopToutGoods"].Rows.Add(ds.Tables["ShopToutGoods"].NewRow());
            // The new row is taken as the last one, since Rows.Add appends.
            DataRow goods = ds.Tables["ShopToutGoods"].Rows[ds.Tables["ShopToutGoods"].Rows.Count - 1];
            goods["ShopToutGoodsID"] = goodsID;
            goods["Goods_No"] = goodsNo;
            goods["UnitPrice"] = price;
            goods["BalancePrice"] = price;
            goods["InPrice"] = inPrice;
            // The detail values are positional: goods ID, colour, an empty Long, then S1–S3,
            // matching the first columns of ShopToutDetail as SelectByID returns them.
            ds.Tables["ShopToutDetail"].Rows.Add(goodsID, colorID, "", s1, s2, s3);
        }
    }
}
