/*
 * Builds a fresh database, makes the web context the bill code needs, then drives one bill through
 * its whole life and prints each result. The steps run in order: create, read, modify, search,
 * post, print, report and delete. Each step works on the bill ID that Save returned. The DataSet
 * read with an empty ID supplies the tables into which the sample master, goods, size and address
 * rows are put. The HTTP listener is opened before any bill call and stays open until the end, so
 * that anything posted during Post is recorded and can be printed.
 */
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using CentralPlatform;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Fgs.DAL;

namespace Example
{
    /// <summary>
    /// The request of the host: the application at "/" in appPath, virtual paths mapped into it
    /// </summary>
    public class AppWorkerRequest : SimpleWorkerRequest
    {
        private readonly string appPath;

        /// <summary>
        /// The application is rooted at virtual "/" over the physical appPath, and anything the
        /// page writes goes to TextWriter.Null, so it is discarded.
        /// </summary>
        public AppWorkerRequest(string appPath) : base("/", appPath, "ShopTout.aspx", "", TextWriter.Null)
        {
            this.appPath = appPath;
        }

        public override string MapPath(string path)
        {
            // The leading slashes are trimmed because Path.Combine returns the second part alone
            // when it is rooted. For example, "/Schema/a.sql" maps to appPath joined with
            // "Schema/a.sql".
            return Path.Combine(appPath, path.TrimStart('/'));
        }
    }

    /// <summary>
    /// The host's part: the config names the database, then the schema and a little data are made,
    /// HttpContext.Current is set as ASP.NET would, and the main operations are called.
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            // Removes the database file and any files sharing its name prefix left by a previous
            // run, so the schema script always runs against an empty database.
            foreach (string file in Directory.GetFiles(appPath, "example.db*")) File.Delete(file);
            Database db = DatabaseService.NewDatabase();
            // The schema has to be created before the sample data script, which inserts into its
            // tables.
            RunScript(db, Path.Combine(appPath, "Schema", "Schema.sql"));
            RunScript(db, Path.Combine(appPath, "ExampleData.sql"));

            // HttpRuntime reads the application's physical and virtual paths from these AppDomain
            // keys when not hosted by IIS, so they are set before the HttpContext is made.
            AppDomain.CurrentDomain.SetData(".appPath", appPath);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new AppWorkerRequest(appPath));

            // Listens at the CentralAPIUrl setting and records each request body. It is disposed
            // after the delete step, so it only catches posts made inside this block.
            using (CentralPlatformServer central = new CentralPlatformServer(ConfigurationManager.AppSettings["CentralAPIUrl"]))
            {
                // Called with an empty ID only for the tables it returns, which the new rows below
                // are added to.
                DataSet ds = ShopTout.SelectByID("");
                DataRow master = ds.Tables["ShopTout"].NewRow();
                master["ShopApplyOutID"] = "A261201001";
                master["ToutShop"] = "S01";
                master["TinShop"] = "S02";
                master["Tout_Date"] = DateTime.Today;
                master["LoadOutMode"] = "补货";
                master["LoadInMode"] = "补货";
                master["Operator"] = "admin";
                master["BuisnessManID"] = "B01";
                master["AddressID"] = "1";
                ds.Tables["ShopTout"].Rows.Add(master);
                // Two goods lines, each with one size row: goods 1 has S1..S3 = 2, 2, 2 at 100 and
                // goods 2 has 1, 1, 1 at 150.
                AddGoods(ds, "1", "G001", "01", 2, 2, 2, 100m);
                AddGoods(ds, "2", "G002", "02", 1, 1, 1, 150m);
                // The address row is added empty and then filled, because only the consignee is
                // set.
                ds.Tables["ShopLoadOutAddress"].Rows.Add(ds.Tables["ShopLoadOutAddress"].NewRow());
                ds.Tables["ShopLoadOutAddress"].Rows[0]["Consignee"] = "赵六";
                // The label table is added by the caller to the DataSet handed to Save; it does
                // not come from SelectByID.
                DataTable labels = ds.Tables.Add("GoodsLabel");
                labels.Columns.Add("LabelNo");
                labels.Rows.Add("L0001");

                // false with an empty ID saves a new bill; the returned ID is used by every later
                // call.
                string shopToutID = ShopTout.Save(ds, false, "", "admin");
                Console.WriteLine("Save (new) -> " + shopToutID);

                ds = ShopTout.SelectByID(shopToutID, "admin", "ShopTout");
                Print("SelectByID", ds);

                // Goods 1's size row goes from 2, 2, 2 to 2, 2, 1. It is saved with true and the
                // existing ID, so it is a modification rather than a new bill.
                ds.Tables["ShopToutDetail"].Rows[0]["S3"] = 1;
                ds.Tables["ShopTout"].Rows[0]["Remark"] = "改为少调一件";
                Console.WriteLine("Save (modify) -> " + ShopTout.Save(ds, true, shopToutID, "admin"));
                Print("SelectByID after the change", ShopTout.SelectByID(shopToutID));

                // Each condition row gives a field (ID), a value (DATA) and a CompareType; here
                // there is one condition, on ToutShop = S01.
                DataSet condition = new DataSet();
                DataTable dtCondition = condition.Tables.Add();
                dtCondition.Columns.Add("ID");
                dtCondition.Columns.Add("DATA");
                dtCondition.Columns.Add("CompareType", typeof(int));
                dtCondition.Rows.Add("ToutShop", "S01", 1);
                Print("Find", ShopTout.Find(condition));
                Console.WriteLine("FindCount -> " + ShopTout.FindCount(condition));

                Console.WriteLine("Post -> " + ShopTout.Post(shopToutID, "admin", true));
                Print("SelectByID after the post", ShopTout.SelectByID(shopToutID));
                // Two statements in one command give two tables in the DataSet: the load-in bills,
                // then the stock rows.
                Print("Load-in built on post", Query(db, "SELECT ShopTinID, ShopToutID, TinShop, Posted FROM ShopTin; SELECT * FROM Stock ORDER BY Customer_ID, Goods_No"));
                Print("Central platform tasks", Query(db, "SELECT TaskID, TaskName, BillID, TaskType, Status FROM CentralTask"));
                Console.WriteLine("Central platform received: " + string.Join(" ", central.Received));

                Print("GetPrintDataByID", ShopTout.GetPrintDataByID(shopToutID));

                // The report's condition table has only ID and DATA, with no CompareType column,
                // unlike the one given to Find.
                DataTable reportCondition = new DataTable();
                reportCondition.Columns.Add("ID");
                reportCondition.Columns.Add("DATA");
                reportCondition.Rows.Add("ToutShop", "S01");
                ShopToutFind report = new ShopToutFind { ID = "ShopToutFind_admin", UserNo = "admin", QueryCondition = reportCondition };
                Print("ShopToutFind report", report.Query());

                Console.WriteLine("DeleteByID -> " + ShopTout.DeleteByID(shopToutID, "admin"));
                // Counts the master, goods and size rows left after the delete, each in its own
                // result table.
                Print("After the delete", Query(db, "SELECT COUNT(1) AS Bills FROM ShopTout; SELECT COUNT(1) AS GoodsLines FROM ShopToutGoods; SELECT COUNT(1) AS SizeLines FROM ShopToutDetail"));
            }
        }

        /// <summary>
        /// goodsID ties the goods row to its size row. The same price is written to all three price
        /// columns, and Long is set to an empty string rather than left null.
        /// </summary>
        private static void AddGoods(DataSet ds, string goodsID, string goodsNo, string colorID, int s1, int s2, int s3, decimal price)
        {
            DataRow goods = ds.Tables["ShopToutGoods"].NewRow();
            goods["ShopToutGoodsID"] = goodsID;
            goods["Goods_No"] = goodsNo;
            goods["UnitPrice"] = price;
            goods["BalancePrice"] = price;
            goods["InPrice"] = price;
            ds.Tables["ShopToutGoods"].Rows.Add(goods);
            DataRow detail = ds.Tables["ShopToutDetail"].NewRow();
            detail["ShopToutGoodsID"] = goodsID;
            detail["ColorID"] = colorID;
            detail["Long"] = "";
            detail["S1"] = s1;
            detail["S2"] = s2;
            detail["S3"] = s3;
            ds.Tables["ShopToutDetail"].Rows.Add(detail);
        }

        private static void RunScript(Database db, string path)
        {
            using (System.Data.Common.DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The whole script file is sent as one command text, so multi-statement scripts
                // run in a single call.
                System.Data.Common.DbCommand comm = db.GetSqlStringCommand(File.ReadAllText(path));
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
        }

        private static DataSet Query(Database db, string sql)
        {
            return db.ExecuteDataSet(db.GetSqlStringCommand(sql));
        }

        private static void Print(string title, DataSet ds)
        {
            Console.WriteLine("== " + title);
            foreach (DataTable dt in ds.Tables)
            {
                Console.WriteLine("  [" + dt.TableName + "] " + dt.Rows.Count + " row(s)");
                foreach (DataRow row in dt.Rows)
                {
                    // Columns holding DBNull or an empty string are left out, and DateTime values
                    // are shown to the minute, e.g. "Tout_Date=... 00:00".
                    Console.WriteLine("    " + string.Join(", ", dt.Columns.Cast<DataColumn>()
                        .Where(c => row[c] != DBNull.Value && row[c].ToString() != "")
                        .Select(c => c.ColumnName + "=" + (row[c] is DateTime ? ((DateTime)row[c]).ToString("yyyy-MM-dd HH:mm") : row[c]))));
                }
            }
        }
    }
}
