/*
 * Checks the item methods of TaoBaoApi against the seeded store. Each test changes or reads an
 * item, then reads it back through getproduct to see the stored result. Most tests also check two
 * failure cases: a bad token, and TOP_GATEWAY pointed at port 1 so that no request can connect.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace TaoBao.Tests
{
    public class ItemTests : GatewayTests
    {
        /// <summary>
        /// Fetches one item through getproduct and reads a path under item_get_response/item. It
        /// returns null if that path is absent.
        /// </summary>
        string Product(string num_iid, string xpath)
        {
            return Text(api.getproduct(UserId, Token, "c1", num_iid), "item_get_response/item/" + xpath);
        }

        [Fact]
        public void UpdateqtySetsTheItemsQuantity()
        {
            // On success updateqty gives a "yyyy-MM-dd HH:mm:ss" timestamp. A store error gives
            // the gateway's message text, and a bad token or failed connection gives null.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", api.updateqty(UserId, Token, "2002", 7, "c1"));
            Assert.Equal("7", Product("2002", "num"));
            Assert.Equal("no item with num_iid 9999", api.updateqty(UserId, Token, "9999", 7, "c1"));
            Assert.Null(api.updateqty(UserId, "nosuchtoken", "2002", 7, "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.Null(api.updateqty(UserId, Token, "2002", 7, "c1"));
        }

        [Fact]
        public void UpdateqtyskuSetsTheSkuAndSumsTheItem()
        {
            api.updateqtysku(UserId, Token, "2001", "TS-M", 4, "c1");
            Assert.Equal("4", Product("2001", "skus/sku[outer_id='TS-M']/quantity"));
            // The item's num follows its SKUs. After TS-M is set to 4 the item totals 24, so the
            // seeded SKUs other than TS-M hold 20.
            Assert.Equal("24", Product("2001", "num"));
            Assert.Equal("no sku with outer_id TS-X", api.updateqtysku(UserId, Token, "2001", "TS-X", 4, "c1"));
        }

        [Fact]
        public void GetitemFindsTheFirstItemByOuterId()
        {
            // "TS" matches item 2001 as the first hit. Unlike the update methods, getitem reports
            // no match and connection failure alike as the string "error", not null.
            Assert.Equal("2001", api.getitem(UserId, Token, "TS", "c1"));
            Assert.Equal("error", api.getitem(UserId, Token, "NONE", "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.Equal("error", api.getitem(UserId, Token, "TS", "c1"));
        }

        [Fact]
        public void GetitemfirstAnswersOkOrTheErrorCode()
        {
            Assert.Equal("ok", api.getitemfirst(UserId, Token, "TS", "c1"));
            // An empty outer id gets error code "40" back as plain text; "error" is kept for a
            // failed connection.
            Assert.Equal("40", api.getitemfirst(UserId, Token, "", "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.Equal("error", api.getitemfirst(UserId, Token, "TS", "c1"));
        }

        [Fact]
        public void GetonsaleAnswersOnePageOfTheItemsOnSale()
        {
            XmlDocument doc = Load(api.getonsale(UserId, Token, "c1", 1));
            // Page 1 holds both seeded on-sale items in num_iid order, and total_results counts
            // them.
            Assert.Equal(new[] { "2001", "2002" }, doc.SelectNodes("//item/num_iid").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("2", doc.SelectSingleNode("//total_results").InnerText);
            // getonsale also saves its answer to getonsale.db in the working directory.
            Assert.Contains("帆布袋", File.ReadAllText("getonsale.db"));
            // Page 2 is past the two items, so no item node comes back.
            Assert.Null(Text(api.getonsale(UserId, Token, "c1", 2), "//item"));
        }

        [Fact]
        public void GetproductAnswersTheItemWithItsSkus()
        {
            Assert.Equal("棉质T恤", Product("2001", "title"));
            // SKUs can be picked out by their properties string as well as by outer_id.
            Assert.Equal("TS-L", Product("2001", "skus/sku[properties='20509:28315']/outer_id"));
            Assert.Contains("TS-M", File.ReadAllText("product.db"));
            Assert.Equal("no item with num_iid 9999", Text(api.getproduct(UserId, Token, "c1", "9999"), "error_response/sub_msg"));
        }

        [Fact]
        public void UpdateidSetsTheItemsOuterId()
        {
            // On success updateid answers the item's num_iid.
            Assert.Equal("2002", api.updateid(UserId, Token, "2002", "BAG2", "c1"));
            // Finding the item by its new outer id shows the change was stored.
            Assert.Equal("2002", api.getitem(UserId, Token, "BAG2", "c1"));
            Assert.Equal("no item with num_iid 9999", api.updateid(UserId, Token, "9999", "BAG2", "c1"));
            Assert.Null(api.updateid(UserId, "nosuchtoken", "2002", "BAG2", "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.Null(api.updateid(UserId, Token, "2002", "BAG2", "c1"));
        }

        [Fact]
        public void UpdateskuSetsTheSkusOuterId()
        {
            Assert.Equal("2001", api.updatesku(UserId, Token, "2001", "20509:28315", "TS-XL", "c1"));
            Assert.Equal("TS-XL", Product("2001", "skus/sku[properties='20509:28315']/outer_id"));
            Assert.Equal("no sku with properties 1:1", api.updatesku(UserId, Token, "2001", "1:1", "TS-XL", "c1"));
            Assert.Null(api.updatesku(UserId, "nosuchtoken", "2001", "20509:28315", "TS-XL", "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.Null(api.updatesku(UserId, Token, "2001", "20509:28315", "TS-XL", "c1"));
        }
    }
}
