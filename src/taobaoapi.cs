/*
 * Wraps the native TopClientSdk library in one stateful class. Each public operation hashes the
 * app secret with MD5, builds its business parameters, and lets PrepareParams add the protocol
 * fields and an MD5 signature over the sorted set. It then passes the paired name and value arrays
 * to TopClientSdk.Call along with a callback. Each callback copies the response bytes, decodes
 * them as UTF-8, and stores either the raw XML or one node from it in a public field, which the
 * calling method then returns, so a result is current only if the library invokes the callback
 * before Call returns. All parsing goes through one shared XmlDocument, and most responses are
 * also saved to a .db file in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Xml;
using System.IO;

namespace TaoBao
{
    public class TaoBaoApi
    {
        public string url = "http://gw.api.taobao.com/router/rest";
        /// <summary>
        /// appkey goes both to the library and into the app_key parameter, so it is part of the
        /// signed string.
        /// </summary>
        public string appkey = "YOUR_APP_KEY";
        /// <summary>
        /// appsecret is used in two forms: its uppercase MD5 hex becomes mix_secret for the
        /// library, and the raw value wraps the parameter string in SignTopParams.
        /// </summary>
        public string appsecret = "YOUR_APP_SECRET";

        /// <summary>
        /// Shared by every callback and by getorder, getorderinfo, getonsale and getproduct; each
        /// LoadXml replaces its content, so a lookup in a catch block reads whatever the last load
        /// left.
        /// </summary>
        private XmlDocument xml = new XmlDocument();
        /// <summary>
        /// Each of these fields holds the last value one callback wrote. lb_shipping is shared by
        /// Shipping and NoShipping, ls_updateqty by updateqty and updateqtysku, and ls_getitem by
        /// getitem and getitemfirst.
        /// </summary>
        public string ls_order;
        public string ls_orderinfo;
        public string ls_refsh;
        public bool lb_shipping;
        public string ls_updateqty;
        public string ls_getitem;
        public string ls_getonsale;
        public string ls_getproduct;
        public string ls_updateid;
        public string ls_updatesku;

        /// <summary>
        /// 取淘宝授权码
        /// </summary>
        /// <param name="code">授权码</param>
        public void getsession(string code)
        {
            // The return code of Authorize is discarded; any outcome reaches the program only
            // through AuthCallback, which may open the address the library hands back.
            string mix_secret = MD5Encrypt(appsecret);
            TopClientSdk.Authorize(appkey, mix_secret, code, AuthCallback, null);
        }

        public string refshsession(string refresh_token, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);
            // redirect_uri is fixed here and passed unchanged to Refresh.
            string redirect_uri = "http://www.vendor-site.example/jxctb.asp";
            TopClientSdk.Refresh(appkey, mix_secret, refresh_token, redirect_uri, code, RefreshCallback, null);
            // ls_refsh holds what RefreshCallback stored; if the callback did not run before
            // Refresh returned, this is the previous value or null.
            return ls_refsh;
        }

        /// <summary>
        /// 取订单信息
        /// </summary>
        /// <param name="userid">用户id</param>
        /// <param name="access_token">授权令牌</param>
        /// <returns></returns>
        public string getorder(string userid, string access_token, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            // p and pv are parallel, so the name at index i pairs with the value at index i; both
            // must keep the same length. Paging is fixed at 100 rows of page 1.
            string[] p = { "method", "fields", "status", "page_size","page_no" };
            string[] pv = { "taobao.trades.sold.get", "buyer_nick,title,type,created,seller_flag,sid,tid,status,payment,discount_fee,post_fee,total_fee,pay_time,num_iid,num,price,receiver_name,receiver_state,receiver_city,receiver_district,receiver_address,receiver_mobile,receiver_phone,orders.title,orders.price,orders.num,orders.iid,orders.num_iid,orders.sku_id,orders.status,orders.oid,orders.total_fee,orders.payment,orders.discount_fee,orders.outer_iid,orders.outer_sku_id", "WAIT_SELLER_SEND_GOODS", "100","1" }; 
            // Returns the business parameters plus the protocol ones and the sign, all sorted by
            // name.
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            // Keys and Values of the same SortedDictionary enumerate in the same sorted order, so
            // ps[i] and pvs[i] still belong together after the two copies.
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

           // content_type is null and the return code is ignored; ls_order is filled by
           // TopCallback, which the next line needs to have run already.
           TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallback, null);

            // LoadXml throws when ls_order is not well-formed XML, an empty response included, and
            // nothing here catches it; a good response is also written to taobao.db.
            xml.LoadXml(ls_order);
            xml.Save("taobao.db");
            return ls_order;
        }

        public string getorderinfo(string userid, string tid, string access_token,string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "fields", "tid" };
            string[] pv = { "taobao.trade.get", "seller_memo,buyer_message, status" ,tid}; 
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            // TopCallbackorderinfo keeps the raw response text, not a single node.
            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackorderinfo, null);

            // As in getorder, a response that is not well-formed XML throws out of this method; a
            // good one is copied to orderinfo.db.
            xml.LoadXml(ls_orderinfo);
            xml.Save("orderinfo.db");
            return ls_orderinfo;

        }

        void TopCallbackorderinfo(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            // A zero iDataLen yields an empty string, which the caller's LoadXml then rejects.
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);

            try
            {
                // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing,
                // so malformed bytes still arrive here as a string.
                ls_orderinfo = Encoding.UTF8.GetString(buffer);
            }
            catch
            {
                ls_orderinfo = "";
            }
        }

        /// <summary>
        /// 发货
        /// </summary>
        /// <param name="userid">用户id</param>
        /// <param name="access_token">授权令牌</param>
        /// <param name="CompanyCode">物流公司编号 可以选择设置为"OTHER"</param>
        /// <param name="OutSid">运单编号(不区分大小写) 可以设置为"无需物流"</param>
        /// <param name="tid">交易编号</param>
        /// <param name="code"></param>
        /// <returns></returns>
        public bool Shipping(string userid, string access_token, string CompanyCode, string OutSid, string tid,string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            // Offline send takes a carrier code and a waybill number; NoShipping sends only tid
            // under a different method name.
            string[] p = { "method", "company_code", "out_sid", "tid" };
            string[] pv = { "taobao.logistics.offline.send", CompanyCode, OutSid, tid };
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);
            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackship, null);

            // lb_shipping is also written by NoShipping's callback, so this reflects whichever of
            // the two ran last.
            return lb_shipping;

        }

        /// <summary>
        /// 收发货回调
        /// </summary>
        /// <param name="ret"></param>
        /// <param name="pData"></param>
        /// <param name="iDataLen"></param>
        /// <param name="pContext"></param>
        void TopCallbackship(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);
            // Decoding happens before the try, so only parsing, the file write and the node lookup
            // fall into the catch; a failed write to shipping.db also yields false even when the
            // response reported success.
            xmlstr = Encoding.UTF8.GetString(buffer);
            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("shipping.db");
                // Convert.ToBoolean accepts "true" or "false" in any case. Unparseable data or a
                // missing node throws, and the catch turns that into false.
                lb_shipping = Convert.ToBoolean(xml.SelectSingleNode("logistics_offline_send_response/shipping/is_success").InnerText);
            }
            catch
            {
                lb_shipping = false;
            }

        }

        /// <summary>
        /// 无需物流发货
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="access_token"></param>
        /// <param name="tid"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public bool NoShipping(string userid, string access_token, string tid, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "tid" };
            string[] pv = { "taobao.logistics.dummy.send", tid};
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);
            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackshipno, null);

            // Reads the same lb_shipping field that Shipping returns.
            return lb_shipping;

        }

        /// <summary>
        /// 无需物流发货回调
        /// </summary>
        /// <param name="ret"></param>
        /// <param name="pData"></param>
        /// <param name="iDataLen"></param>
        /// <param name="pContext"></param>
        void TopCallbackshipno(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);
            xmlstr = Encoding.UTF8.GetString(buffer);
            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("shipping.db");
                // Only the node path differs from TopCallbackship; both save to shipping.db, so
                // the file keeps the latest response from either.
                lb_shipping = Convert.ToBoolean(xml.SelectSingleNode("logistics_dummy_send_response/shipping/is_success").InnerText);
            }
            catch
            {
                lb_shipping = false;
            }

        }

        /// <summary>
        /// 更新数量
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="access_token"></param>
        /// <param name="num_iid"></param>
        /// <param name="quantity"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public string updateqty(string userid, string access_token, string num_iid, double quantity, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "num_iid", "quantity" };
            // quantity.ToString() follows the current culture; a whole number such as 5.0 is sent
            // as "5", while a fractional one uses that culture's decimal separator.
            string[] pv = { "taobao.item.quantity.update", num_iid, quantity.ToString() };
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);
            // Returns the item's modified text on success or the error sub_msg otherwise, so
            // callers can tell the two apart only by content.
            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackupdateqty, null);

            return ls_updateqty;

        }

        void TopCallbackupdateqty(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);
            xmlstr = Encoding.UTF8.GetString(buffer);
            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("updateqty.db");
                // If the node is absent, SelectSingleNode returns null and reading InnerText
                // throws, which sends control to the catch.
                ls_updateqty = xml.SelectSingleNode("item_quantity_update_response/item/modified").InnerText;
            }
            catch
            {
                // Unparseable data, or a response with neither node, leaves null here.
                ls_updateqty = xml.SelectSingleNode("error_response/sub_msg")?.InnerText;
            }
        }

        /// <summary>
        /// 更新数量
        /// </summary>
        /// <param name="userid"></param>
        /// <param name="access_token"></param>
        /// <param name="num_iid"></param>
        /// <param name="quantity"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public string updateqtysku(string userid, string access_token, string num_iid, string outer_id , double quantity, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "num_iid", "outer_id", "quantity" };
            // Same method as updateqty with outer_id added; its place in the arrays only has to
            // match p, since the sorted dictionary reorders by name.
            string[] pv = { "taobao.item.quantity.update", num_iid, outer_id, quantity.ToString() };
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);
            // Shares TopCallbackupdateqty and ls_updateqty with updateqty.
            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackupdateqty, null);

            return ls_updateqty;

        }

        /// <summary>
        /// 取得获取commodity_code
        /// </summary>
        /// <returns></returns>
        public string getitem(string userid, string access_token,string outer_id, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "fields", "outer_id" };
            // Asks only for num_iid of items whose outer_id matches the given value.
            string[] pv = { "taobao.items.custom.get", "num_iid" , outer_id }; 
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackgetitem, null);

            return ls_getitem;

        }

        void TopCallbackgetitem(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);
            xmlstr = Encoding.UTF8.GetString(buffer);

            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("getitem.db");
                // With several matching items, SelectSingleNode takes the first num_iid in
                // document order; no match, an error response or unparseable data all give
                // "error".
                ls_getitem = xml.SelectSingleNode("items_custom_get_response/items/item/num_iid").InnerText;
            }
            catch
            {
                ls_getitem = "error";
            }
        }


        /// <summary>
        /// 取得获取outer_id
        /// </summary>
        /// <returns></returns>
        public string getitemfirst(string userid, string access_token, string outer_id, string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "fields", "outer_id" };
            // Requests num_iid, sku and item_img, but the callback keeps only an error code or
            // "ok", so the item data reaches the caller only through getitem.db.
            string[] pv = { "taobao.items.custom.get", "num_iid,sku,item_img", outer_id }; 
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackgetitemfirst, null);

            // Returns ls_getitem, the same field getitem sets.
            return ls_getitem;

        }

        void TopCallbackgetitemfirst(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);
            xmlstr = Encoding.UTF8.GetString(buffer);
            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("getitem.db");
                // The logic is inverted compared with the other callbacks. The presence of
                // error_response/code yields that code, and its absence yields "ok". Unparseable
                // data leaves no document and yields "error", as in TopCallbackgetitem.
                ls_getitem = xml.SelectSingleNode("error_response/code").InnerText;
            }
            catch
            {
                ls_getitem = xml.DocumentElement == null ? "error" : "ok";
            }
        }

        /// <summary>
        /// URL编码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public string UrlEncode(string str)
        {
            StringBuilder sb = new StringBuilder();
            // Text is turned into UTF-8 bytes first, so "é" gives two escapes, "%c3%a9".
            byte[] byStr = System.Text.Encoding.UTF8.GetBytes(str);
            for (int i = 0; i < byStr.Length; i++)
            {
                // Every byte is escaped, letters included, as two lowercase hex digits. "A" (0x41)
                // gives "%41", "\t" gives "%09", and a three-byte UTF-8 character gives three escapes.
                sb.Append(@"%" + byStr[i].ToString("x2"));
            }

            return (sb.ToString());
        }

        
        /// <summary>
        /// 取得在线出售的商品
        /// </summary>
        /// <param name="userid">用户id</param>
        /// <param name="access_token">授权令牌</param>
        /// <param name="code">授权码</param>
        /// <param name="page_no">第几页</param>
        /// <returns></returns>
        public string getonsale(string userid, string access_token, string code,int page_no)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "fields", "page_no", "page_size" };
            // page_no is sent as its decimal text and page_size stays 100, so page 2 covers rows
            // 101 to 200.
            string[] pv = { "taobao.items.onsale.get", "num_iid,title,pic_url,num,price,has_discount,outer_id",page_no.ToString(), "100" };
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackgetonsale, null);

            // Empty or malformed responses throw from LoadXml here; good ones go to getonsale.db
            // and are returned as raw XML.
            xml.LoadXml(ls_getonsale);
            xml.Save("getonsale.db");

            return ls_getonsale;
        }

        void TopCallbackgetonsale(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);

            try
            {
                ls_getonsale = Encoding.UTF8.GetString(buffer);
            }
            catch
            {
                ls_getonsale = "";
            }

        }

        /// <summary>
        /// 取得商品
        /// </summary>
        /// <param name="userid">用户id</param>
        /// <param name="access_token">授权令牌</param>
        /// <param name="code">授权码</param>
        /// <param name="num_iid">商品ID</param>
        /// <returns></returns>
        public string getproduct(string userid, string access_token, string code, string num_iid)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "fields", "num_iid"};
            string[] pv = { "taobao.item.get", "num_iid,title,type,num,price,property_alias,sku,outer_id", num_iid }; 
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackgetproduct, null);

            // The raw XML is copied to product.db; a LoadXml failure propagates as in getonsale.
            xml.LoadXml(ls_getproduct);
            xml.Save("product.db");

            return ls_getproduct;
        }

        void TopCallbackgetproduct(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);

            try
            {
                ls_getproduct = Encoding.UTF8.GetString(buffer);
            }
            catch
            {
                ls_getproduct = "";
            }

        }

        /// <summary>
        /// 更新商品推荐Code
        /// </summary>
        /// <param name="userid">用户id</param>
        /// <param name="access_token">授权令牌</param>
        /// <param name="num_iid">商品ID</param>
        /// <param name="outer_id">推荐Code</param>
        /// <param name="code">授权码</param>
        /// <returns></returns>
        public string updateid(string userid, string access_token, string num_iid, string outer_id,string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "num_iid", "outer_id" };
            // Only outer_id is sent as a change for the item identified by num_iid.
            string[] pv = { "taobao.item.update", num_iid, outer_id};
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackupdateid, null);

            // Returns num_iid on success or the error sub_msg otherwise, which the caller must
            // tell apart by content.
            return ls_updateid;
        }

        void TopCallbackupdateid(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);

            xmlstr = Encoding.UTF8.GetString(buffer);

            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("updateid.db");
                // On success this returns num_iid; otherwise the catch returns sub_msg, or null
                // if that is missing or the data is unparseable.
                ls_updateid = xml.SelectSingleNode("item_update_response/item/num_iid").InnerText;
            }
            catch
            {
                ls_updateid = xml.SelectSingleNode("error_response/sub_msg")?.InnerText; 
            }
        }

        /// <summary>
        /// 更新商品规格Code
        /// </summary>
        /// <param name="userid">用户id</param>
        /// <param name="access_token">授权令牌</param>
        /// <param name="num_iid">商品ID</param>
        /// <param name="properties">规格属性</param>
        /// <param name="outer_id">规格Code</param>
        /// <param name="code"></param>
        /// <returns></returns>
        public string updatesku(string userid, string access_token, string num_iid, string properties, string outer_id,string code)
        {
            string mix_secret = MD5Encrypt(appsecret);

            string[] p = { "method", "num_iid", "properties", "outer_id"};
            // properties and outer_id are passed through as given, with no checks here.
            string[] pv = { "taobao.item.sku.update", num_iid, properties, outer_id };
            IDictionary<string, string> dict = PrepareParams(appkey, appsecret, access_token, p, pv);
            string[] ps = new string[dict.Count];  //parms names
            string[] pvs = new string[dict.Count];  //parms values
            dict.Keys.CopyTo(ps, 0);
            dict.Values.CopyTo(pvs, 0);

            TopClientSdk.Call(appkey, mix_secret, access_token, ps, pvs, ps.Length, userid, code, null, TopCallbackupdatesku, null);

            return ls_updatesku;

        }

        void TopCallbackupdatesku(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            string xmlstr;
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);

            xmlstr = Encoding.UTF8.GetString(buffer);

            try
            {
                xml.LoadXml(xmlstr);
                xml.Save("updatesku.db");
                // Success yields the num_iid under the sku node; failures follow the same path as
                // TopCallbackupdateid.
                ls_updatesku = xml.SelectSingleNode("item_sku_update_response/sku/num_iid").InnerText;
            }
            catch
            {
                ls_updatesku = xml.SelectSingleNode("error_response/sub_msg")?.InnerText;
            }
        }

        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <param name="buffer">数据</param>
        public static void writefile(string filename, byte[] buffer)
        {
            // FileMode.Create truncates an existing file; StreamWriter writes UTF-8 without a
            // byte-order mark, WriteLine adds a line break after the text, and Close also closes
            // fs.
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            sw.WriteLine(Encoding.UTF8.GetString(buffer));
            sw.Close();
        }

        public void AuthCallback(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            // Reads exactly iDataLen characters as ANSI; ret is not consulted, so the outcome
            // depends only on whether the text parses as an address.
            string target = Marshal.PtrToStringAnsi(pData, iDataLen);
            if (target == null)
                return;

            Uri uri;
            // Trimming NUL, spaces and line breaks lets a padded buffer still parse; only absolute
            // http and https addresses pass, so a file path or any other scheme is ignored.
            if (Uri.TryCreate(target.Trim('\0', ' ', '\r', '\n', '\t'), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// 写入品牌授权refresh_token
        /// </summary>
        /// <param name="ret"></param>
        /// <param name="pData"></param>
        /// <param name="iDataLen"></param>
        /// <param name="pContext"></param>
        public void RefreshCallback(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            // The file is recreated on every refresh, so refresh_token.db keeps only the latest
            // response text, followed by a line break.
            FileStream fs = new FileStream("refresh_token.db", FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);

            sw.WriteLine(Marshal.PtrToStringAnsi(pData, iDataLen));
            sw.Close();

            // ls_refsh gets the same text without that line break and is what refshsession
            // returns.
            ls_refsh = Marshal.PtrToStringAnsi(pData, iDataLen);
        }

        void TopCallback(int ret, IntPtr pData, int iDataLen, object pContext)
        {
            // Only getorder uses this callback; the raw text lands in ls_order with no parsing
            // here.
            byte[] buffer = new byte[iDataLen];
            Marshal.Copy(pData, buffer, 0, iDataLen);
            ls_order = Encoding.UTF8.GetString(buffer);
        }

        /// <summary>
        /// MD5加密(32位大写)
        /// </summary>
        /// <param name="originalString">加密字符串</param>
        /// <returns>加密结果</returns>
        public static string MD5Encrypt(string originalString)
        {
            // MD5 yields 16 bytes, and "X2" turns each into two uppercase hex digits, giving 32
            // characters; for example, byte 0x0a becomes "0A".
            byte[] result = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(originalString));

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < result.Length; i++)
                builder.Append(result[i].ToString("X2"));

            return builder.ToString();
        }

        public IDictionary<string, string> PrepareParams(string appkey, string secret, string sessionkey,
            string[] biz_p_names, string[] biz_p_values)
        {
            // The SortedDictionary keeps keys in its default string order for signing; Add throws
            // ArgumentException on a duplicate name, which includes a business name that matches a
            // protocol key such as "timestamp" or "sign".
            SortedDictionary<string, string> dict = new SortedDictionary<string, string>();
            // The loop runs over the names, so a shorter values array throws
            // IndexOutOfRangeException and extra values are ignored.
            for (int i = 0; i < biz_p_names.Length; i++)
                dict.Add(biz_p_names[i], biz_p_values[i]);

            GenerateProtocolParameters(dict, appkey, secret, sessionkey);
            return dict;
        }

        /// <summary>
        /// 生成协议字段参数，不包含业务级参数的签名。
        /// </summary>
        /// <param name="dict"></param>
        /// <param name="appkey"></param>
        /// <param name="secret"></param>
        /// <param name="sessionkey"></param>
        public static void GenerateProtocolParameters(SortedDictionary<string, string> dict, string appkey, string secret, string sessionkey)
        {
            // The timestamp is local time in yyyy-MM-dd HH:mm:ss form, with no time-zone marker.
            dict.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            dict.Add("v", "2.0");
            dict.Add("app_key", appkey);
            dict.Add("partner_id", "top-windows-sdk");
            dict.Add("format", "xml");
            // session carries the access token the public method received.
            dict.Add("session", sessionkey);
            dict.Add("sign_method", "md5");
            // sign must be added last, because SignTopParams walks the dictionary as it stands: it
            // covers the business parameters and every protocol entry above, but not itself.
            dict.Add("sign", SignTopParams(secret, dict));
        }

        public IntPtr RenderIntPtr(string[] value)
        {
            // One block holds value.Length pointers and each string gets its own block; this
            // method frees none of them, so the caller owns the pointer array and every string
            // block.
            IntPtr intPtr = Marshal.AllocHGlobal(IntPtr.Size * value.Length);
            IntPtr[] addr = new IntPtr[value.Length];

            for (int i = 0; i < addr.Length; i++)
            {
                int offset = IntPtr.Size * i;
                byte[] newBytes = Encoding.UTF8.GetBytes(value[i] + "\0");
                // Marshal.SizeOf on a byte is 1, so size equals the UTF-8 byte count with the
                // terminating zero, which an empty string has too.
                int size = Marshal.SizeOf(newBytes[0]) * newBytes.Length;
                IntPtr ptr = Marshal.AllocHGlobal(size);

                // Copies the UTF-8 bytes with their terminating zero, so a reader finds where
                // each string ends.
                Marshal.Copy(newBytes, 0, ptr, newBytes.Length);
                Marshal.WriteIntPtr(intPtr, offset, ptr);
            }

            return intPtr;
        }

        public static string SignTopParams(string secret, SortedDictionary<string, string> dict)
        {
            // Builds the secret, then each key followed by its value in sorted order, then the
            // secret again; with entries a=1 and b=2 and secret s, the string is "sa1b2s", and its
            // uppercase MD5 hex is returned.
            StringBuilder sbuilder = new StringBuilder();
            sbuilder.Append(secret);
            foreach (KeyValuePair<string, string> entry in dict)
            {
                sbuilder.Append(entry.Key);
                sbuilder.Append(entry.Value);
            }
            return MD5Encrypt(sbuilder.Append(secret).ToString());
        }

    }
}
