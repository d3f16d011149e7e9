using Xunit;

namespace sydenor.printhub.notify.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ServerInfoMatchesSingleStarAndIntervalRanges()
        {
            ServerInfo server = new ServerInfo();
            server.setIPRanges("192.168.1.10;10.*.*.*;172.16-31.0.0");
            Assert.True(server.matched("192.168.1.10"));
            Assert.False(server.matched("192.168.1.11"));
            Assert.True(server.matched("10.200.3.4"));
            Assert.True(server.matched("172.16.0.0"));
            Assert.True(server.matched("172.31.0.0"));
            Assert.False(server.matched("172.32.0.0"));
        }
    }
}
