using System;
using System.Xml;

namespace TaoBao.Example
{
    /// <summary>
    /// Prints the orders waiting to be shipped, then page 1 of the items on sale.
    /// Arguments: app key, app secret, user id, access token.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            TaoBaoApi api = new TaoBaoApi { appkey = args[0], appsecret = args[1] };
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(api.getorder(args[2], args[3], ""));
            foreach (XmlNode trade in doc.SelectNodes("//trade"))
                Console.WriteLine("{0} {1} {2}", trade["tid"].InnerText, trade["buyer_nick"].InnerText, trade["payment"].InnerText);

            doc.LoadXml(api.getonsale(args[2], args[3], "", 1));
            foreach (XmlNode item in doc.SelectNodes("//item"))
                Console.WriteLine("{0} {1} {2}", item["num_iid"].InnerText, item["title"].InnerText, item["num"].InnerText);
        }
    }
}
