/*
 * Checks login, token refresh, trade reading and shipping against the gateway. Most tests confirm
 * a change by reading the trade again through getorderinfo. Errors come back as the gateway's
 * numeric error_response codes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace TaoBao.Tests
{
    public class SessionAndOrderTests : GatewayTests
    {
        [Fact]
        public void GetsessionOpensTheLoginUrlOnlyForTheApp()
        {
            // Mono cannot open a URL with Process.Start; its Win32Exception shows that the URL got there.
            Assert.Throws<Win32Exception>(() => api.getsession("c1"));
            // With a wrong secret, getsession returns without throwing, which shows no URL was
            // opened.
            api.appsecret = "wrong";
            api.getsession("c1");
        }

        [Fact]
        public void RefshsessionIssuesANewTokenOnce()
        {
            // The seeded refresh token is swapped for a new access token, and the full answer is
            // also saved to refresh_token.db.
            string answer = api.refshsession("seedrefresh", "c1");
            string token = Text(answer, "token_result/access_token");
            Assert.NotEqual(Token, token);
            Assert.Equal("示例小店", Text(answer, "token_result/nick"));
            Assert.Equal(answer, File.ReadAllText("refresh_token.db").TrimEnd());
            // The new token is accepted at once for reading a trade.
            Assert.Equal("WAIT_SELLER_SEND_GOODS", Text(api.getorderinfo(UserId, "1001", token, "c1"), "//status"));

            // The same refresh token used a second time is refused with code 15.
            Assert.Equal("15", Text(api.refshsession("seedrefresh", "c1"), "error_response/code"));
        }

        [Fact]
        public void GetorderAnswersTheWaitingTradesWithTheRequestedFields()
        {
            XmlDocument doc = Load(api.getorder(UserId, Token, "c1"));
            // Only the two trades waiting to be shipped come back, with their order lines, and no
            // buyer_message field.
            Assert.Equal(new[] { "1001", "1002" }, doc.SelectNodes("//trade/tid").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("TS-M", doc.SelectSingleNode("//trade[tid='1001']/orders/order/outer_sku_id").InnerText);
            Assert.Null(doc.SelectSingleNode("//trade/buyer_message"));
            Assert.Contains("<tid>1002</tid>", File.ReadAllText("taobao.db"));

            // An unknown session token is refused with code 27.
            Assert.Equal("27", Text(api.getorder(UserId, "nosuchtoken", "c1"), "error_response/code"));
        }

        [Fact]
        public void GetorderinfoAnswersTheRequestedFieldsOfOneTrade()
        {
            string answer = api.getorderinfo(UserId, "1001", Token, "c1");
            Assert.Equal("送小样", Text(answer, "trade_get_response/trade/seller_memo"));
            Assert.Equal("WAIT_SELLER_SEND_GOODS", Text(answer, "trade_get_response/trade/status"));
            // buyer_nick is not among the fields getorderinfo asks for, so it is absent.
            Assert.Null(Text(answer, "trade_get_response/trade/buyer_nick"));
            Assert.Contains("送小样", File.ReadAllText("orderinfo.db"));

            api.appsecret = "wrong";
            // A wrong secret changes the signature, and the gateway answers code 25.
            Assert.Equal("25", Text(api.getorderinfo(UserId, "1001", Token, "c1"), "error_response/code"));
        }

        [Fact]
        public void ShippingShipsOnlyATradeWaitingToBeShipped()
        {
            // Shipping returns true and moves the trade to WAIT_BUYER_CONFIRM_GOODS. A second
            // attempt on the same trade returns false because it is no longer waiting.
            Assert.True(api.Shipping(UserId, Token, "OTHER", "无需物流", "1001", "c1"));
            Assert.Equal("WAIT_BUYER_CONFIRM_GOODS", Text(api.getorderinfo(UserId, "1001", Token, "c1"), "//status"));
            Assert.False(api.Shipping(UserId, Token, "OTHER", "无需物流", "1001", "c1"));
            Assert.True(api.Shipping(UserId, Token, "OTHER", "无需物流", "1002", "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.False(api.Shipping(UserId, Token, "OTHER", "无需物流", "1002", "c1"));
        }

        [Fact]
        public void NoShippingShipsOnlyATradeWaitingToBeShipped()
        {
            Assert.True(api.NoShipping(UserId, Token, "1002", "c1"));
            Assert.Equal("WAIT_BUYER_CONFIRM_GOODS", Text(api.getorderinfo(UserId, "1002", Token, "c1"), "//status"));
            // 1003 is not a trade waiting to be shipped, so NoShipping returns false.
            Assert.False(api.NoShipping(UserId, Token, "1003", "c1"));
            Assert.True(api.NoShipping(UserId, Token, "1001", "c1"));
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:1");
            Assert.False(api.NoShipping(UserId, Token, "1001", "c1"));
        }
    }
}
