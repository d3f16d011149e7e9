/*
 * Exercises single rules of the client with xUnit: IP range matching and address parsing in
 * ServerInfo, INI reads and writes in ClientCommon, file splitting in UploadFile, message signing
 * in Utils, and the error ConnectService reports for a bad setup address. Most tests call one
 * method and compare its result. The split test reaches a private method through reflection. The
 * last test starts a Server process and rewrites config.ini through Setup, so it relies on the
 * helpers in StandIns.cs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace sydenor.printhub.notify.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ServerInfoMatchesSingleStarAndIntervalRanges()
        {
            ServerInfo server = new ServerInfo();
            server.setIPRanges("192.168.1.10;10.*.*.*;172.16-31.0.0");
            Assert.True(server.matched("192.168.1.10"));
            // A range without wildcards matches only that exact address.
            Assert.False(server.matched("192.168.1.11"));
            Assert.True(server.matched("10.200.3.4"));
            Assert.True(server.matched("172.16.0.0"));
            Assert.True(server.matched("172.31.0.0"));
            Assert.False(server.matched("172.32.0.0"));
        }

        [Theory]
        [InlineData("10.0.0", "10.0.0.0")]          // not four parts
        [InlineData("10.0.0.5-5", "10.0.0.5")]      // from not below to
        [InlineData("10.0.0.1-2-3", "10.0.0.2")]    // not an interval
        [InlineData("10.0.0.1-300", "10.0.0.200")]  // above 255
        [InlineData("10.0.x.1", "10.0.0.1")]        // not a number
        [InlineData("10.0.0.1-x", "10.0.0.1")]      // not a number in an interval
        public void ServerInfoRefusesBadRanges(string range, string ip)
        {
            ServerInfo server = new ServerInfo();
            server.setIPRanges(range);
            Assert.False(server.matched(ip));
        }

        [Theory]
        [InlineData("https://print.example:8443", "https://print.example:8443")]
        [InlineData("http://print.example", "http://print.example:80")]
        [InlineData("print.example:8080", "http://print.example:8080")]
        [InlineData("print.example:", "http://print.example:80")]
        public void ServerInfoParsesProtocolHostAndPort(string text, string parsed)
        {
            Assert.Equal(parsed, ServerInfo.parseInfo(text).ToString());
        }

        [Fact]
        public void IniReadWriteAndDeleteKeepToTheirSection()
        {
            // A fresh file name per run keeps earlier runs from leaking values in.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            Func<string, string, string> read = (key, section) => ClientCommon.ReadIniData(key, "none", file, section);
            // Reading a file that does not exist yet yields the given default.
            Assert.Equal("none", read("Key", "Config"));

            ClientCommon.WriteIniData("Key", "one", file, "Config");
            ClientCommon.WriteIniData("Other", "x", file, "Second");
            ClientCommon.WriteIniData("Next", "two", file, "Config");
            // Writing Key again replaces its value; Next read from Second stays "none", so keys
            // are looked up per section.
            ClientCommon.WriteIniData("Key", "three", file, "Config");
            Assert.Equal(new[] { "three", "two", "x", "none", "none" },
                new[] { read("Key", "Config"), read("Next", "Config"), read("Other", "Second"), read("Next", "Second"), read("Missing", "Config") });

            // Deleting Key leaves the other key of the same section in place.
            ClientCommon.DeleteIniData("Key", file, "Config");
            Assert.Equal(new[] { "none", "two" }, new[] { read("Key", "Config"), read("Next", "Config") });
            File.Delete(file);
        }

        /// <summary>
        /// Parts are 2048 bytes with a shorter remainder, for example 5000 = 2048 + 2048 + 904, and
        /// a file under 2048 bytes stays one part.
        /// </summary>
        [Theory]
        [InlineData(6144, new[] { 2048, 2048, 2048 })]
        [InlineData(5000, new[] { 2048, 2048, 904 })]
        [InlineData(5120, new[] { 2048, 2048, 1024 })]
        [InlineData(1500, new[] { 1500 })]
        public void SplitFileCutsPartsOfTheGivenSizeAndTheRest(int length, int[] sizes)
        {
            string file = Path.GetTempFileName();
            byte[] content = new byte[length];
            // Seeding with the length makes each case's content repeatable.
            new Random(length).NextBytes(content);
            File.WriteAllBytes(file, content);

            // splitFile is a private instance method, hence NonPublic | Instance; it returns the
            // part file paths in order.
            string[] parts = (string[])typeof(UploadFile).GetMethod("splitFile", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new UploadFile(), new object[] { file, 2048 });

            Assert.Equal(sizes, parts.Select(part => (int)new FileInfo(part).Length));
            // The parts joined back in order must equal the original bytes exactly.
            Assert.Equal(content, parts.SelectMany(File.ReadAllBytes));
            foreach (string part in parts.Concat(new[] { file }))
            {
                File.Delete(part);
            }
        }

        [Fact]
        public void SignedMessagesAreAcceptedOnlyUnchangedAndForTheirUser()
        {
            // The signed text is tied to user id 1001. Another user, altered text or an unsigned
            // input each give an empty string, not an exception.
            string signed = Utils.encryptMessage("1001", "hello");
            Assert.Equal("hello", Utils.unEncryptMessage("1001", signed));
            Assert.Equal("", Utils.unEncryptMessage("1002", signed));
            Assert.Equal("", Utils.unEncryptMessage("1001", signed.Replace("hello", "hallo")));
            Assert.Equal("", Utils.unEncryptMessage("1001", "hello"));
        }

        [Fact]
        public void ClientSetupNamesAWrongServerAddress()
        {
            // Disposing the Server kills its process and removes its folder when the block ends.
            using (new Server())
            {
                // Points ClientSetup at a path the running server does not serve.
                Setup.Config("ClientSetup=http://" + Setup.Host + "/printcloud/unknown");
                ConnectService service = new ConnectService();
                // A failed setup returns false and leaves its reason in m_strError, here the
                // message about a wrongly configured server address.
                Assert.False(service.InitClientSetting("admin", "admin123", ClientCommon.mac));
                Assert.Equal("服务器地址配置错误，请联系管理员重新配置地址", service.m_strError);
            }
        }
    }
}
