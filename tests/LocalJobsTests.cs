/*
 * Checks TaoBaoApi and TopClientSdk helpers that run without the gateway: request signing, URL
 * encoding, file writing, marshalling strings into unmanaged memory, and redirecting a standard
 * handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TaoBao;
using Xunit;

namespace TaoBao.Tests
{
    public class LocalJobsTests
    {
        /// <summary>
        /// dup from libc copies file descriptor 1, so stdout can be restored after the redirect.
        /// </summary>
        [DllImport("libc")]
        static extern int dup(int fd);

        [Fact]
        public void PrepareParamsSortsAddsProtocolFieldsAndSigns()
        {
            IDictionary<string, string> dict = new TaoBaoApi().PrepareParams("key1", "secret1", "token1",
                new[] { "tid", "method" }, new[] { "7", "taobao.trade.get" });

            // The caller's keys and the protocol fields come back in one ordinal-sorted set.
            Assert.Equal(new[] { "app_key", "format", "method", "partner_id", "session", "sign", "sign_method", "tid", "timestamp", "v" }, dict.Keys);
            Assert.Equal("key1", dict["app_key"]);
            Assert.Equal("token1", dict["session"]);
            Assert.Equal("md5", dict["sign_method"]);
            // The expected sign is MD5 over secret + each key and value (sorted, sign left out) +
            // secret. It is written as uppercase hex with the dashes from BitConverter removed.
            string text = "secret1" + string.Concat(dict.Where(e => e.Key != "sign").Select(e => e.Key + e.Value)) + "secret1";
            byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
            Assert.Equal(BitConverter.ToString(hash).Replace("-", ""), dict["sign"]);
        }

        [Fact]
        public void UrlEncodeWritesTwoLowercaseDigitsForEveryByte()
        {
            // Every UTF-8 byte is escaped, even a plain letter: 'A' becomes %41, tab becomes %09,
            // and 中 becomes its three bytes e4 b8 ad.
            Assert.Equal("%41%09%e4%b8%ad", new TaoBaoApi().UrlEncode("A\t中"));
        }

        [Fact]
        public void WritefileWritesTheTextWithALineBreak()
        {
            TaoBaoApi.writefile("writefile.txt", Encoding.UTF8.GetBytes("无需物流"));
            Assert.Equal("无需物流" + Environment.NewLine, File.ReadAllText("writefile.txt"));
        }

        [Fact]
        public void RenderIntPtrWritesNulTerminatedUtf8()
        {
            string[] values = { "ab", "", "中文" };
            // Gives an unmanaged array of pointers, one per string, each pointing to
            // NUL-terminated UTF-8. The caller frees each string and then the array with
            // FreeHGlobal. An empty string is just the terminator.
            IntPtr array = new TaoBaoApi().RenderIntPtr(values);
            for (int i = 0; i < values.Length; i++)
            {
                IntPtr ptr = Marshal.ReadIntPtr(array, IntPtr.Size * i);
                List<byte> bytes = new List<byte>();
                for (int b; (b = Marshal.ReadByte(ptr, bytes.Count)) != 0; )
                    bytes.Add((byte)b);
                Assert.Equal(values[i], Encoding.UTF8.GetString(bytes.ToArray()));
                Marshal.FreeHGlobal(ptr);
            }
            Marshal.FreeHGlobal(array);
        }

        [Fact]
        public void SetStdHandleRedirectsTheThreeStandardDevicesOnly()
        {
            int saved = dup(1);
            using (FileStream file = new FileStream("stdout.txt", FileMode.Create))
            {
                // -11 is the Win32 STD_OUTPUT_HANDLE value, and a nonzero result means success.
                Assert.NotEqual(0, TopClientSdk.SetStdHandle(-11, file.SafeFileHandle.DangerousGetHandle()));
                byte[] text = Encoding.UTF8.GetBytes("redirected");
                // Output written through the console's standard output now lands in the file,
                // which shows the redirect reached file descriptor 1.
                Stream stdout = Console.OpenStandardOutput();
                stdout.Write(text, 0, text.Length);
                stdout.Flush();
                // Puts the saved copy back before the FileStream closes, so later output goes to
                // the real stdout.
                TopClientSdk.SetStdHandle(-11, (IntPtr)saved);
            }
            Assert.Equal("redirected", File.ReadAllText("stdout.txt"));

            // -13 is not one of the three standard handles. The call returns 0 and sets a last
            // error.
            Assert.Equal(0, TopClientSdk.SetStdHandle(-13, IntPtr.Zero));
            Assert.NotEqual(0, Marshal.GetLastWin32Error());
        }
    }
}
