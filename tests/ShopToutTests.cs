/*
 * Exercises each public operation of ShopTout, the ShopToutFind report and a ShopToutExtendObject
 * plug-in against the shared database that TestDatabase creates on first use. Each test adds its
 * own pair of shops with distinct codes so its bills can be told apart from those of other tests.
 * Bills are built through NewBill or NewBillData, one operation is called, and the stored rows are
 * checked with raw SQL through Table and Scalar. Most numbers trace back to NewBill's two lines,
 * G1 sizes 1/2/3 at 100 and G2 sizes 1/1/0 at 200, so a bill holds 8 pieces worth 1000.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Torvoza.Fgs.DAL;
using Xunit;
using static Torvoza.Fgs.DAL.Tests.TestDatabase;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// One test for each operation of ShopTout, ShopToutFind and ShopToutExtendObject
    /// </summary>
    public class ShopToutTests
    {
        /// <summary>
        /// Builds the condition DataSet that Find, GetShopOutData and the report take. The
        /// arguments are read as flat triples of ID, DATA and CompareType, one row per triple, so
        /// ("ToutShop", "FD1", 1) gives one row. A count that is not a multiple of three throws
        /// IndexOutOfRangeException at the partial triple, and no arguments give a table with no
        /// rows.
        /// </summary>
        private static DataSet Condition(params object[] idDataCompare)
        {
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add();
            dt.Columns.Add("ID");
            dt.Columns.Add("DATA");
            dt.Columns.Add("CompareType", typeof(int));
            for (int i = 0; i < idDataCompare.Length; i += 3) dt.Rows.Add(idDataCompare[i], idDataCompare[i + 1], idDataCompare[i + 2]);
            return ds;
        }

        /// <summary>
        /// Turns one column into strings so asserts can compare numbers and text alike, e.g.
        /// Quantity 6 becomes "6". Convert.ToString maps DBNull to an empty string, which is why
        /// unlabelled rows in the label test start with a space.
        /// </summary>
        private static string[] Column(DataTable dt, string column)
        {
            return dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[column])).ToArray();
        }

        [Fact]
        public void Save_writes_master_lines_sizes_address_accounting_and_labels()
        {
            AddShop("SV1", "加盟", null);
            AddShop("SV2", "加盟", null);
            // The standard bill with label SV-L1, plus an accounting header and one list line
            // added by position; the list amount 570 is 95 × 6.
            DataSet ds = NewBillData("SV1", "SV2", "", "SV-L1");
            Guid accountingID = Guid.NewGuid();
            ds.Tables["Accounting"].Rows.Add(accountingID, null, null, 1, "SV2", "补货");
            ds.Tables["AccountingList"].Rows.Add(accountingID, "G1", null, null, 95m, null, 6, 570m);

            // As in NewBill, false with an empty ID stores a new bill and returns the number that
            // Save generates.
            string id = ShopTout.Save(ds, false, "", "u1");

            Assert.Matches("^Y[0-9]{9}$", id);
            DataTable goods = Table("SELECT ShopToutGoodsID, Quantity FROM ShopToutGoods WHERE ShopToutID = '" + id + "' ORDER BY ShopToutGoodsID");
            // The temporary line IDs "1" and "2" from NewBillData are replaced by the bill number
            // plus a four-digit sequence.
            Assert.Equal(new[] { id + "0001", id + "0002" }, Column(goods, "ShopToutGoodsID"));
            // Line quantities are size sums: G1 1+2+3 = 6 and G2 1+1+0 = 2.
            Assert.Equal(new[] { "6", "2" }, Column(goods, "Quantity"));
            Assert.Equal(3, Scalar("SELECT S3 FROM ShopToutDetail WHERE ShopToutGoodsID = '" + id + "0001'"));
            Assert.Equal("Li", Scalar("SELECT Consignee FROM ShopLoadOutAddress WHERE ShopLoadOutID = '" + id + "'"));
            // The accounting rows are stored under module ShopTout, with BillID set to the new
            // number.
            Assert.Equal(570m, Scalar("SELECT L.Amount FROM Accounting A INNER JOIN AccountingList L ON L.AccountingID = A.AccountingID WHERE A.ModuleID = 'ShopTout' AND A.BillID = '" + id + "'"));
            Assert.Equal(1, Scalar("SELECT COUNT(1) FROM GoodsLabelBill WHERE AccBillType = 'ShopTout' AND AccBillNo = '" + id + "' AND LabelNo = 'SV-L1'"));
        }

        [Fact]
        public void Save_of_a_change_renumbers_the_goods_lines()
        {
            AddShop("SM1", "加盟", null);
            AddShop("SM2", "加盟", null);
            string id = NewBill("SM1", "SM2", "");
            DataSet ds = ShopTout.SelectByID(id);
            // Delete marks loaded rows Deleted but keeps them in the collection, so Rows[1] of
            // ShopToutDetail is still G2's detail row. Raising its S3 to 4 makes G2 total 1+1+4 =
            // 6.
            ds.Tables["ShopToutGoods"].Rows[0].Delete();
            ds.Tables["ShopToutDetail"].Rows[0].Delete();
            ds.Tables["ShopToutDetail"].Rows[1]["S3"] = 4;

            // true with the existing ID saves the edit and returns the same number.
            Assert.Equal(id, ShopTout.Save(ds, true, id, "u1"));

            DataTable goods = Table("SELECT ShopToutGoodsID, Goods_No, Quantity FROM ShopToutGoods WHERE ShopToutID = '" + id + "'");
            Assert.Single(goods.Rows);
            // The remaining G2 line is renumbered from 0002 to 0001 instead of keeping its old
            // suffix.
            Assert.Equal(id + "0001", goods.Rows[0]["ShopToutGoodsID"]);
            Assert.Equal("G2", goods.Rows[0]["Goods_No"]);
            Assert.Equal(6, goods.Rows[0]["Quantity"]);
            Assert.Equal(4, Scalar("SELECT S3 FROM ShopToutDetail WHERE ShopToutGoodsID = '" + id + "0001'"));
            Assert.Equal("u1", Scalar("SELECT Modi_Operator FROM ShopTout WHERE ShopToutID = '" + id + "'"));
        }

        [Fact]
        public void SelectByID_returns_the_bill_in_named_tables_with_the_users_goods_fields()
        {
            AddShop("SB1", "加盟", null);
            AddShop("SB2", "加盟", null);
            // Gives u1 a goods-field scheme for module ShopTout that holds only Pattern. With the
            // user and module passed, ShopToutGoods follows that scheme, so Pattern is present and
            // Item absent, while the one-argument overload still returns Item.
            Exec("INSERT INTO GoodsSchemeField VALUES ('u1', 'ShopTout', 'Pattern', 1)");
            string id = NewBill("SB1", "SB2", "");

            DataSet ds = ShopTout.SelectByID(id, "u1", "ShopTout");

            Assert.Equal(new[] { "ShopTout", "ShopToutGoods", "ShopToutDetail", "AccountingList", "Accounting", "ShopLoadOutAddress" }, ds.Tables.Cast<DataTable>().Select(t => t.TableName));
            DataRow master = ds.Tables["ShopTout"].Rows[0];
            // The master row carries names joined in: Abbrev for the out shop, Customer_Na for the
            // in shop, and u1's name from the Right table.
            Assert.Equal("SB1 abv", master["ToutShopAbv"]);
            Assert.Equal("SB2 name", master["TinShopName"]);
            Assert.Equal("张三", master["OperatorName"]);
            Assert.Equal(DateTime.Today, master["Tout_Date"]);
            Assert.Equal(100m, ds.Tables["ShopToutGoods"].Rows[0]["DpPriceByBatch"]);
            Assert.True(ds.Tables["ShopToutGoods"].Columns.Contains("Pattern"));
            Assert.False(ds.Tables["ShopToutGoods"].Columns.Contains("Item"));
            Assert.True(ShopTout.SelectByID(id).Tables["ShopToutGoods"].Columns.Contains("Item"));
            // The order of detail rows isn't asserted, so the colours are sorted ordinally before
            // comparing; each colour comes from GoodsColor by goods and colour ID.
            Assert.Equal(new[] { "白色", "黑色" }, Column(ds.Tables["ShopToutDetail"], "Color").OrderBy(c => c, StringComparer.Ordinal));
        }

        [Fact]
        public void SelectAll_returns_every_bill_with_its_goods_and_sizes()
        {
            AddShop("SA1", "加盟", null);
            AddShop("SA2", "加盟", null);
            string id = NewBill("SA1", "SA2", "");

            // SelectAll loads every bill in the shared database, so only this bill's rows are
            // counted: two goods lines and two detail rows whose goods IDs start with the bill
            // number.
            DataSet ds = ShopTout.SelectAll();

            Assert.Contains(id, Column(ds.Tables["ShopTout"], "ShopToutID"));
            Assert.Equal(2, Column(ds.Tables["ShopToutGoods"], "ShopToutID").Count(v => v == id));
            Assert.Equal(2, Column(ds.Tables["ShopToutDetail"], "ShopToutGoodsID").Count(v => v.StartsWith(id)));
        }

        [Fact]
        public void Find_returns_the_bills_of_a_condition_with_their_quantities()
        {
            AddShop("FD1", "加盟", null);
            AddShop("FD2", "加盟", null);
            string id = NewBill("FD1", "FD2", "");

            // ToutShop FD1 with CompareType 1, plus __UserNo u1; the Quantity of 8 is the bill's
            // total of 6 + 2.
            DataTable dt = ShopTout.Find(Condition("ToutShop", "FD1", 1, "__UserNo", "u1", 1)).Tables["ShopTout"];

            Assert.Equal(new[] { id }, Column(dt, "ShopToutID"));
            Assert.Equal(8, dt.Rows[0]["Quantity"]);
            Assert.Equal("FD2 abv", dt.Rows[0]["TinShopAbbrev"]);
            // The same shop with user "nobody", who has no rows in the right tables, returns
            // nothing.
            Assert.Empty(ShopTout.Find(Condition("ToutShop", "FD1", 1, "__UserNo", "nobody", 1)).Tables[0].Rows);
            // With CompareType 0 both conditions match on part of a value: the bill number without
            // its first three characters, and "D1 na" inside "FD1 name".
            Assert.Equal(new[] { id }, Column(ShopTout.Find(Condition("ShopToutID", id.Substring(3), 0, "TOutShopName", "D1 na", 0)).Tables[0], "ShopToutID"));
        }

        [Fact]
        public void Post_sets_the_bill_posted_and_moves_stock_labels_order_and_the_central_platform()
        {
            AddShop("PO1", "加盟", null);
            AddShop("PO2", "加盟", null);
            Exec("INSERT INTO OrderBill (OrderID) VALUES ('POD1')");
            // Notice PO00000001 is linked to order POD1, and the bill refers to that notice and
            // carries label PO-L1.
            AddApplyOut("PO00000001", "PO1", "PO2", "POD1");
            string id = NewBill("PO1", "PO2", "PO00000001", "PO-L1");

            Assert.Equal(1, ShopTout.Post(id, "u1", true));

            DataRow bill = Table("SELECT Posted, PostUser, PostedDate FROM ShopTout WHERE ShopToutID = '" + id + "'").Rows[0];
            Assert.Equal(true, bill["Posted"]);
            Assert.Equal("u1", bill["PostUser"]);
            Assert.Equal(DateTime.Today, ((DateTime)bill["PostedDate"]).Date);
            // Stock had no G1 row for PO1, so taking out sizes 1/2/3 leaves -1/-2/-3.
            Assert.Equal(new[] { "-1", "-2", "-3" }, Table("SELECT S1, S2, S3 FROM Stock WHERE Customer_ID = 'PO1' AND Goods_No = 'G1'").Rows[0].ItemArray.Select(Convert.ToString));
            Assert.Equal(true, Scalar("SELECT Flag FROM ShopApplyOut WHERE ShopApplyOutID = 'PO00000001'"));
            // Posting also flags the notice, sets its order to status 2 and moves the label to the
            // in shop PO2 with status 2 and position 1.
            Assert.Equal(2, Scalar("SELECT Status FROM OrderBill WHERE OrderID = 'POD1'"));
            Assert.Equal(new object[] { 2, "PO2", 1 }, Table("SELECT Status, Customer_ID, Position FROM GoodsLabel WHERE LabelNo = 'PO-L1'").Rows[0].ItemArray);
            // A central task of type 1 for the bill has status 1, and CentralServer.Received shows
            // that an AddBill request naming the bill was sent.
            Assert.Equal(1, Scalar("SELECT Status FROM CentralTask WHERE TaskType = 1 AND BillID = '" + id + "'"));
            Assert.Contains(CentralServer.Received, body => body.Contains(id) && body.Contains("AddBill"));
        }

        [Fact]
        public void DeleteByID_removes_the_bill_its_lines_and_labels_and_tells_the_central_platform()
        {
            AddShop("DL1", "加盟", null);
            AddShop("DL2", "加盟", null);
            string id = NewBill("DL1", "DL2", "", "DL-L1");

            Assert.Equal(1, ShopTout.DeleteByID(id, "u1"));

            Assert.Equal(0, Scalar("SELECT COUNT(1) FROM ShopToutGoods WHERE ShopToutID = '" + id + "'"));
            // Detail rows are matched by the goods-ID prefix because their goods IDs start with
            // the bill number.
            Assert.Equal(0, Scalar("SELECT COUNT(1) FROM ShopToutDetail WHERE ShopToutGoodsID LIKE '" + id + "%'"));
            Assert.Equal(0, Scalar("SELECT COUNT(1) FROM GoodsLabelBill WHERE AccBillNo = '" + id + "'"));
            // Deletion records a central task of type 2, where posting records type 1.
            Assert.Equal(1, Scalar("SELECT Status FROM CentralTask WHERE TaskType = 2 AND BillID = '" + id + "'"));
        }

        [Fact]
        public void JiZhang_marks_the_bill_booked()
        {
            AddShop("JZ1", "加盟", null);
            AddShop("JZ2", "加盟", null);
            string id = NewBill("JZ1", "JZ2", "");

            ShopTout.JiZhang(id, "u1");

            DataRow bill = Table("SELECT JiZhang, JiZhangOperator, JiZhangDate FROM ShopTout WHERE ShopToutID = '" + id + "'").Rows[0];
            Assert.Equal(true, bill["JiZhang"]);
            Assert.Equal("u1", bill["JiZhangOperator"]);
            Assert.IsType<DateTime>(bill["JiZhangDate"]);
        }

        [Fact]
        public void SelectForShopTin_returns_posted_bills_not_loaded_in()
        {
            AddShop("ST1", "加盟", null);
            AddShop("ST2", "加盟", null);
            // Three bills between the same shops, of which only two are posted; the unposted third
            // must not appear.
            string posted = NewBill("ST1", "ST2", "");
            string other = NewBill("ST1", "ST2", "");
            NewBill("ST1", "ST2", "");
            ShopTout.Post(posted, "u1", false);
            ShopTout.Post(other, "u1", false);

            // The arguments are the user, the in shop ST2, then the out shop ST1.
            DataTable dt = ShopTout.SelectForShopTin("u1", "ST2", "ST1").Tables[0];

            // The bill saved later comes first.
            Assert.Equal(new[] { other, posted }, Column(dt, "ShopToutID"));
            Assert.Equal(8, dt.Rows[0]["Quantity"]);
            // Amount 1000 = 6 × 100 + 2 × 200.
            Assert.Equal(1000m, dt.Rows[0]["Amount"]);
            // A bill ID passed as the fourth argument narrows the list to that bill.
            Assert.Equal(new[] { posted }, Column(ShopTout.SelectForShopTin("u1", "ST2", "ST1", posted).Tables[0], "ShopToutID"));
        }

        [Fact]
        public void GetPrintDataByID_returns_the_bill_sizes_relations_and_customer_info()
        {
            AddShop("PR1", "加盟", null);
            AddShop("PR2", "加盟", null);
            string id = NewBill("PR1", "PR2", "");
            // Gives the print path an HttpContext rooted at AppPath.
            SetHttpContext();

            DataSet ds = ShopTout.GetPrintDataByID(id);

            // Main_Goods links the master to its two goods lines, and Goods_Detail links each line
            // to its one detail row.
            Assert.Equal(2, ds.Tables["ShopTout"].Rows[0].GetChildRows("Main_Goods").Length);
            Assert.Single(ds.Tables["ShopToutGoods"].Rows[0].GetChildRows("Goods_Detail"));
            // DpAmount for G1 is 100 × 6 = 600.
            Assert.Equal(600m, ds.Tables["ShopToutGoods"].Select("Goods_No = 'G1'")[0]["DpAmount"]);
            Assert.Equal(new[] { "L", "M", "S" }, Column(ds.Tables["DictSize"], "Size").OrderBy(s => s));
            Assert.Equal("PR1 name", ds.Tables["OutCustomerInfo"].Rows[0]["Customer_Na"]);
            Assert.Equal("PR2 name", ds.Tables["InCustomerInfo"].Rows[0]["Customer_Na"]);

            // A second bill repeats G1 on a third line in colour 02, so G1 appears twice in it.
            DataSet same = NewBillData("PR1", "PR2", "");
            AddGoods(same, "3", "G1", "02", 1, 0, 0, 100m, 90m);
            string sameID = ShopTout.Save(same, false, "", "u1");
            // The BillPrintGoodsFields option asks for Goods_Name, which adds a Goods_Info
            // relation from each goods line to its goods data. The finally block removes the
            // option row so it cannot change later print tests that share the database.
            Exec("INSERT INTO OptionsSet VALUES ('BillPrintGoodsFields', 'Goods_Name')");
            try
            {
                Assert.Equal("衬衫", ShopTout.GetPrintDataByID(sameID).Tables["ShopToutGoods"].Select("Goods_No = 'G1'")[0].GetChildRows("Goods_Info")[0]["Goods_Name"]);
            }
            finally
            {
                Exec("DELETE FROM OptionsSet WHERE OptionName = 'BillPrintGoodsFields'");
            }
        }

        [Fact]
        public void GetPrintSizeVerticalDataByID_returns_a_row_a_size()
        {
            AddShop("PV1", "加盟", null);
            AddShop("PV2", "加盟", null);
            string id = NewBill("PV1", "PV2", "");
            SetHttpContext();

            DataSet ds = ShopTout.GetPrintSizeVerticalDataByID(id);

            DataRow[] rows = ds.Tables["ShopTout"].Rows[0].GetChildRows("Main_Goods");
            // One row per size with a non-zero quantity: three for G1, and two for G2 because its
            // S3 is 0. FieldName is the size column and Size its name from DictSize.
            Assert.Equal(new[] { "G1 S1 S 1", "G1 S2 M 2", "G1 S3 L 3", "G2 S1 S 1", "G2 S2 M 1" },
                rows.Select(r => r["Goods_No"] + " " + r["FieldName"] + " " + r["Size"] + " " + r["Quantity"]));
            Assert.Equal("白色", rows[0]["Color"]);
            Assert.Equal("PV2 name", ds.Tables["InCustomerInfo"].Rows[0]["Customer_Na"]);
        }

        [Fact]
        public void An_enhancement_plugin_extends_the_print_data()
        {
            AddShop("PX1", "加盟", null);
            AddShop("PX2", "加盟", null);
            string id = NewBill("PX1", "PX2", "");
            SetHttpContext();
            // The test copies its own assembly, which holds PrintExtension, into the plug-in
            // folder under AppPath.
            string pluginPath = AppPath + "bin\\Enhancement";
            Directory.CreateDirectory(pluginPath);
            File.Copy(typeof(PrintExtension).Assembly.Location, Path.Combine(pluginPath, "PrintExtension.dll"), true);
            try
            {
                // Each print call runs the matching override, and that override adds a table
                // holding the bill number.
                Assert.Equal(id, ShopTout.GetPrintDataByID(id).Tables["PrintExtend"].Rows[0][0]);
                Assert.Equal(id, ShopTout.GetPrintSizeVerticalDataByID(id).Tables["SizeVerticalExtend"].Rows[0][0]);
            }
            finally
            {
                // The folder is removed in finally so later print calls in the run don't pick up
                // the extra tables.
                Directory.Delete(pluginPath, true);
            }
        }

        [Fact]
        public void SelectShopToutGoodsDetail_sums_what_was_transferred_against_a_notice()
        {
            AddShop("GD1", "加盟", null);
            AddShop("GD2", "加盟", null);
            AddApplyOut("GD00000001", "GD1", "GD2", null);
            string id = NewBill("GD1", "GD2", "GD00000001");

            // Sums per goods, colour and size what bills against notice GD00000001 transferred.
            // Passing a bill ID leaves that bill out, and since it is the only bill, nothing is
            // left.
            DataTable dt = ShopTout.SelectShopToutGoodsDetail("GD00000001", null, "").Tables[0];

            // G2 is listed too, though the notice holds only G1.
            Assert.Equal(new[] { "G1 01 1 2 3", "G2 02 1 1 0" }, dt.Rows.Cast<DataRow>().Select(r => r["Goods_No"] + " " + r["ColorID"] + " " + r["S1"] + " " + r["S2"] + " " + r["S3"]).OrderBy(s => s));
            Assert.Empty(ShopTout.SelectShopToutGoodsDetail("GD00000001", null, id).Tables[0].Rows);
        }

        [Fact]
        public void GetShopToutAndShopApplyOutDifference_lists_the_sizes_that_differ()
        {
            AddShop("DF1", "加盟", null);
            AddShop("DF2", "加盟", null);
            AddApplyOut("DF00000001", "DF1", "DF2", null);
            NewBill("DF1", "DF2", "DF00000001");

            // Q1 is the notice quantity, Q2 the bill quantity and Q3 = Q1 − Q2, with only
            // differing sizes listed. G1 S gives 2−1 = 1 and G1 L gives 2−3 = −1, while G1 M is 2
            // in both and absent. G2, not on the notice, gives 0−1 for S and M, and its zero L is
            // absent.
            DataTable dt = ShopTout.GetShopToutAndShopApplyOutDifference("DF00000001", "", null).Tables[0];

            Assert.Equal(new[] { "G1 L 2 3 -1", "G1 S 2 1 1", "G2 M 0 1 -1", "G2 S 0 1 -1" },
                dt.Rows.Cast<DataRow>().Select(r => r["Goods_No"] + " " + r["Size"] + " " + r["Q1"] + " " + r["Q2"] + " " + r["Q3"]).OrderBy(s => s));
        }

        [Fact]
        public void ShopApplyOutExistGoods_tells_whether_a_notice_holds_goods_and_sizes()
        {
            AddShop("EG1", "加盟", null);
            AddShop("EG2", "加盟", null);
            AddApplyOut("EG00000001", "EG1", "EG2", null);

            // The notice holds only G1 colour 01 in size columns S1–S3, so G2 and column S4 are
            // not found.
            Assert.True(ShopTout.ShopApplyOutExistGoods("EG00000001", "G1"));
            Assert.False(ShopTout.ShopApplyOutExistGoods("EG00000001", "G2"));
            Assert.True(ShopTout.ShopApplyOutExistGoodsColorLongSize("EG00000001", "G1", "01", "", "S2"));
            Assert.False(ShopTout.ShopApplyOutExistGoodsColorLongSize("EG00000001", "G1", "01", "", "S4"));
        }

        [Fact]
        public void SelectGoodsLabelDataByID_returns_the_labels_and_the_unlabelled_rest()
        {
            AddShop("GL1", "加盟", null);
            AddShop("GL2", "加盟", null);
            string id = NewBill("GL1", "GL2", "", "GL-L1");

            // Label GL-L1 is G1 colour 01 size M, and the bill holds 2 of G1 M. One piece goes to
            // the label row and the other to a row with no label number, next to the other
            // unlabelled sizes.
            DataTable dt = ShopTout.SelectGoodsLabelDataByID(id).Tables["GoodsLabel"];

            Assert.Equal(new[] { " G1 L 3", " G1 M 1", " G1 S 1", " G2 M 1", " G2 S 1", "GL-L1 G1 M 1" },
                dt.Rows.Cast<DataRow>().Select(r => r["LabelNo"] + " " + r["Goods_No"] + " " + r["Size"] + " " + r["Quantity"]).OrderBy(s => s, StringComparer.Ordinal));
            // The label row carries the line's price of 100 and its size column S2.
            Assert.Equal(100m, dt.Select("LabelNo = 'GL-L1'")[0]["UnitPrice"]);
            Assert.Equal("S2", dt.Select("LabelNo = 'GL-L1'")[0]["FieldName"]);
            using (DbConnection conn = Db.CreateConnection())
            {
                conn.Open();
                DbTransaction trans = conn.BeginTransaction();
                // Builds the one-row-per-size table for the bill over 3 size columns and returns
                // its name.
                string vertical = Torvoza.Common.Generic.GetBillSizeVerticalTable(Db, conn, trans, "ShopTout", "ShopToutGoods", "ShopToutDetail", "ShopToutID", "ShopToutGoodsID", id, 3);
                // Committing makes the table visible to Scalar, which opens its own connection;
                // its 5 rows are the non-zero sizes.
                trans.Commit();
                Assert.Equal(5, Scalar("SELECT COUNT(1) FROM [" + vertical + "]"));
            }
        }

        [Fact]
        public void GetShopOutData_returns_the_deliveries_of_the_two_shops()
        {
            AddShop("SO1", "加盟", null);
            AddShop("SO2", "加盟", null);
            // A posted delivery for SO1 with one G1 line of sizes 1/3/1, inserted directly.
            Exec(@"INSERT INTO Delivery (DeliveryID, Customer_ID, Delivery_Date, Mode, Posted) VALUES ('SOD0000001', 'SO1', '2026-12-01', N'补货', 1)
                   INSERT INTO DeliveryGoods VALUES ('SOD00000010001', 'SOD0000001', 'G1', 5, 0.5, 100, 50)
                   INSERT INTO DeliveryDetail (DeliveryGoodsID, ColorID, Long, S1, S2, S3) VALUES ('SOD00000010001', '01', '', 1, 3, 1)");

            // In shop SO2, out shop SO1 and goods G1, each with CompareType 0.
            DataTable dt = ShopTout.GetShopOutData(Condition("SelTinShop", "SO2", 0, "SelToutShop", "SO1", 0, "Goods_No", "G1", 0)).Tables[0];

            Assert.Single(dt.Rows);
            Assert.Equal("SOD0000001", dt.Rows[0]["BillID"]);
            // Quantity 5 = 1+3+1, and the colour comes from GoodsColor for G1 colour 01.
            Assert.Equal(5, dt.Rows[0]["Quantity"]);
            Assert.Equal("白色", dt.Rows[0]["Color"]);
        }

        [Fact]
        public void The_transfer_out_report_lists_bills_with_quantities_and_amounts()
        {
            AddShop("RP1", "加盟", null);
            AddShop("RP2", "加盟", null);
            string id = NewBill("RP1", "RP2", "");
            DataTable condition = Condition("ToutShop", "RP1", 0).Tables[0];

            // The report object takes a report ID, a user and a condition table; Query returns the
            // rows in ReportData and their count in ReportResult.
            DataSet ds = new ShopToutFind { ID = "RP_u1", UserNo = "u1", QueryCondition = condition }.Query();

            DataRow row = ds.Tables["ReportData"].Rows.Cast<DataRow>().Single();
            Assert.Equal(id, row["单号"]);
            Assert.Equal("RP2 abv", row["调入渠道简称"]);
            // Quantity 8, both amount columns 6 × 100 + 2 × 200 = 1000, and the state column is
            // true for this bill, which was never posted.
            Assert.Equal(8, row["数量"]);
            Assert.Equal(1000m, row["结算额"]);
            Assert.Equal(1000m, row["吊牌额"]);
            Assert.Equal(true, row["业务状态#在途"]);
            Assert.Equal(1, ds.Tables["ReportResult"].Rows[0]["RowCount"]);
        }
    }

    /// <summary>
    /// The enhancement plug-in: its DLL is copied under the application's bin\Enhancement
    /// </summary>
    public class PrintExtension : ShopToutExtendObject
    {
        /// <summary>
        /// Adds a one-column PrintExtend table holding the bill number; Tables.Add throws if a
        /// table of that name already exists, so the table can be added only once per DataSet.
        /// </summary>
        public override void SelectPrintByIDExtend(DataSet dsPrintData, string shopToutID)
        {
            dsPrintData.Tables.Add("PrintExtend").Columns.Add("ShopToutID");
            dsPrintData.Tables["PrintExtend"].Rows.Add(shopToutID);
        }

        /// <summary>
        /// Does the same for the size-per-row print data, under the table name SizeVerticalExtend.
        /// </summary>
        public override void SelectPrintSizeVerticalByIDExtend(DataSet dsPrintData, string shopToutID)
        {
            dsPrintData.Tables.Add("SizeVerticalExtend").Columns.Add("ShopToutID");
            dsPrintData.Tables["SizeVerticalExtend"].Rows.Add(shopToutID);
        }
    }
}
