/*
 * Tests the DAL's ShopTout operations against the test database through the statically imported
 * TestDatabase helpers. Each test creates shops with its own ids, calls NewBill, Post or the
 * search methods, and then checks the resulting rows with plain SQL queries filtered on those ids
 * or on the returned bill id.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Fgs.DAL;
using Xunit;
using static Torvoza.Fgs.DAL.Tests.TestDatabase;

namespace Torvoza.Fgs.DAL.Tests
{
    /// <summary>
    /// The rules that the operations rest on: references to an apply-out notice, accounting on post, the load-in built on post, paging
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Returns one string per accounting line of the bill, formatted as registration,
        /// accounting type, goods and price with two decimals, for example "AC1 2 G1 100.00". The
        /// strings are sorted, so assertions do not depend on row order.
        /// </summary>
        private static string[] Accounting(string shopToutID)
        {
            return Table("SELECT A.RegistrationID, A.AccountingType, L.Goods_No, L.Price FROM Accounting A INNER JOIN AccountingList L ON L.AccountingID = A.AccountingID WHERE A.ModuleID = 'ShopTout' AND A.BillID = '" + shopToutID + "'")
                .Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1] + " " + r[2] + " " + Convert.ToDecimal(r[3]).ToString("0.00")).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void A_second_bill_on_one_apply_out_notice_is_refused_unless_the_out_shop_allows_it()
        {
            AddShop("MR1", "加盟", null);
            AddShop("MR2", "加盟", null);
            AddApplyOut("MR00000001", "MR1", "MR2", null);
            NewBill("MR1", "MR2", "MR00000001");

            // The refused second bill throws, its message names the notice, and the count staying
            // at 1 shows it left no ShopTout row.
            Exception ex = Assert.Throws<Exception>(() => NewBill("MR1", "MR2", "MR00000001"));
            Assert.Contains("MR00000001", ex.Message);
            Assert.Equal(1, Scalar("SELECT COUNT(1) FROM ShopTout WHERE ShopApplyOutID = 'MR00000001'"));

            // The option is set on the out shop MR1; once it is set, the same notice takes a
            // second bill.
            SetShopOption("MR1", "Cust_ApplyOutMultipleReference");
            NewBill("MR1", "MR2", "MR00000001");
            Assert.Equal(2, Scalar("SELECT COUNT(1) FROM ShopTout WHERE ShopApplyOutID = 'MR00000001'"));
        }

        [Fact]
        public void Posting_between_franchise_shops_books_each_shop_and_each_parent_not_shared()
        {
            AddShop("AP1", "加盟", null);
            AddShop("AC1", "加盟", "AP1");
            AddShop("AC2", "加盟", "AP1");
            string underOneParent = NewBill("AC1", "AC2", "");
            ShopTout.Post(underOneParent, "u1", false);
            // Both shops share the parent AP1, so only AC1 and AC2 are booked, with different
            // types and prices, and the parent gets no rows.
            Assert.Equal(new[] { "AC1 2 G1 100.00", "AC1 2 G2 200.00", "AC2 1 G1 90.00", "AC2 1 G2 180.00" }, Accounting(underOneParent));

            AddShop("AP2", "加盟", null);
            AddShop("AC3", "加盟", "AP2");
            string underTwoParents = NewBill("AC1", "AC3", "");
            ShopTout.Post(underTwoParents, "u1", false);
            // With different parents, AP1 and AP2 each get their own rows at 50 and 100, on top of
            // the two children's rows.
            Assert.Equal(new[] { "AC1 2 G1 100.00", "AC1 2 G2 200.00", "AC3 1 G1 90.00", "AC3 1 G2 180.00", "AP1 2 G1 50.00", "AP1 2 G2 100.00", "AP2 1 G1 50.00", "AP2 1 G2 100.00" },
                Accounting(underTwoParents));
        }

        [Fact]
        public void Options_that_skip_accounting_on_post()
        {
            AddShop("OP1", "加盟", null);
            AddShop("OC1", "加盟", "OP1");
            AddShop("OC2", "加盟", "OP1");
            SetShopOption("OC1", "Cust_ShopLoadOutNoProduceAccountPrice");
            string sameParent = NewBill("OC1", "OC2", "");
            ShopTout.Post(sameParent, "u1", false);
            Assert.Empty(Accounting(sameParent));

            AddShop("OL1", "加盟", null);
            AddShop("OL2", "加盟", null);
            SetShopOption("OL1", "Cust_LeagueNoProduceAccountPrice");
            string league = NewBill("OL1", "OL2", "");
            ShopTout.Post(league, "u1", false);
            Assert.Empty(Accounting(league));

            AddShop("OS1", "加盟", null);
            AddShop("OS2", "加盟", null);
            string stretched = NewBill("OS1", "OS2", "");
            // The global option is deleted in finally, so it is removed even when Post throws.
            Exec("INSERT INTO OptionsSet VALUES ('ShopToutStretchBuildYS', '1')");
            try
            {
                ShopTout.Post(stretched, "u1", false);
            }
            finally
            {
                Exec("DELETE FROM OptionsSet WHERE OptionName = 'ShopToutStretchBuildYS'");
            }
            Assert.Empty(Accounting(stretched));
        }

        [Fact]
        public void Posting_builds_and_posts_the_load_in_when_the_in_shop_asks_for_it()
        {
            AddShop("LI1", "加盟", null);
            AddShop("LI2", "加盟", null);
            SetShopOption("LI2", "Cust_ShopLoadOutPostBuildShopLoadIn");
            string id = NewBill("LI1", "LI2", "", "LI-L1");

            ShopTout.Post(id, "u1", false);

            DataRow shopTin = Table("SELECT ShopTinID, TinShop, Posted, Type FROM ShopTin WHERE ShopToutID = '" + id + "'").Rows.Cast<DataRow>().Single();
            string shopTinID = (string)shopTin["ShopTinID"];
            // Skip(1) drops ShopTinID, so this compares TinShop, Posted and Type.
            Assert.Equal(new object[] { "LI2", true, 2 }, shopTin.ItemArray.Skip(1));
            // The generated load-in goods ids are the load-in id followed by a four-digit
            // sequence, 0001 and 0002 for the two goods.
            Assert.Equal(new[] { shopTinID + "0001", shopTinID + "0002" }, Table("SELECT ShopTinGoodsID FROM ShopTinGoods WHERE ShopTinID = '" + shopTinID + "' ORDER BY 1").Rows.Cast<DataRow>().Select(r => r[0]));
            Assert.Equal(2, Scalar("SELECT COUNT(1) FROM ShopTinSSGoods WHERE ShopTinID = '" + shopTinID + "'"));
            Assert.Equal(new[] { "1", "2", "3" }, Table("SELECT S1, S2, S3 FROM Stock WHERE Customer_ID = 'LI2' AND Goods_No = 'G1'").Rows[0].ItemArray.Select(Convert.ToString));
            Assert.Equal(true, Scalar("SELECT Flag FROM ShopTout WHERE ShopToutID = '" + id + "'"));
            Assert.Equal(1, Scalar("SELECT COUNT(1) FROM GoodsLabelBill WHERE AccBillType = 'ShopTin' AND AccBillNo = '" + shopTinID + "'"));
            // After the load-in is built, the bill no longer appears among those offered for a
            // load-in from LI1 to LI2.
            Assert.Empty(ShopTout.SelectForShopTin("u1", "LI2", "LI1").Tables[0].Rows);
        }

        [Fact]
        public void The_search_pages_and_counts_its_bills()
        {
            AddShop("PG1", "加盟", null);
            AddShop("PG2", "加盟", null);
            string[] ids = { NewBill("PG1", "PG2", ""), NewBill("PG1", "PG2", ""), NewBill("PG1", "PG2", "") };
            DataSet condition = new DataSet();
            DataTable dt = condition.Tables.Add();
            dt.Columns.Add("ID");
            dt.Columns.Add("DATA");
            // The condition is a table of ID/DATA rows. Here it holds the single filter ToutShop =
            // PG1.
            dt.Rows.Add("ToutShop", "PG1");

            Assert.Equal(3, ShopTout.FindCount(condition));
            // Find returns the three bills in the order they were created.
            Assert.Equal(ids, ShopTout.Find(condition).Tables[0].Rows.Cast<DataRow>().Select(r => r["ShopToutID"]));
            // Page indexes start at 1: with a page size of 2, page 1 holds the first two bills and
            // page 2 the third, so together they give all three in order.
            DataTable page1 = ShopTout.FindByPageIndex(condition, 1, 2).Tables["ShopTout"];
            DataTable page2 = ShopTout.FindByPageIndex(condition, 2, 2).Tables["ShopTout"];
            Assert.Equal(ids, page1.Rows.Cast<DataRow>().Concat(page2.Rows.Cast<DataRow>()).Select(r => r["ShopToutID"]));
            Assert.Equal(2, page1.Rows.Count);
            // The result table does not carry the RowNumber column.
            Assert.False(page1.Columns.Contains("RowNumber"));
        }
    }
}
