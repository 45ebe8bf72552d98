/*
 * Base class for test classes that need the gateway. xUnit builds a fresh instance for each test,
 * so the constructor runs once per test. It launches the gateway and waits until the gateway
 * accepts connections. Derived tests then call the shared TaoBaoApi and read its XML answers
 * through Load and Text. Dispose ends the process.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using TaoBao;

namespace TaoBao.Tests
{
    /// <summary>
    /// Starts stubs/top_gateway.py on a free port with the seed store for each test, points the
    /// native stand-in at it through TOP_GATEWAY, and stops it at the end.
    /// </summary>
    public abstract class GatewayTests : IDisposable
    {
        protected const string UserId = "2200000001";
        protected const string Token = "seedtoken";
        protected readonly TaoBaoApi api = new TaoBaoApi { appkey = "12345678", appsecret = "seedsecret" };
        readonly Process gateway;

        protected GatewayTests()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped again at
            // once so the gateway can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            gateway = Process.Start(new ProcessStartInfo("python3", "top_gateway.py " + port + " store.xml")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false
            });
            // The variable is process-wide, so a test that points it at port 1 only breaks its own
            // later calls; the next test's constructor sets it back.
            Environment.SetEnvironmentVariable("TOP_GATEWAY", "http://127.0.0.1:" + port);
            // Tries to connect up to 101 times, 50 ms apart. While tries is below 100, a refused
            // connection is caught and retried; on the last try the filter is false, the
            // SocketException escapes and the test fails.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(50);
                }
            }
        }

        protected static XmlDocument Load(string answer)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(answer);
            return doc;
        }

        protected static string Text(string answer, string xpath)
        {
            // Gives null when the XPath matches nothing, which the tests check with Assert.Null.
            return Load(answer).SelectSingleNode(xpath)?.InnerText;
        }

        public void Dispose()
        {
            // Waiting for exit makes sure the process is gone before the next test starts.
            gateway.Kill();
            gateway.WaitForExit();
        }
    }
}
