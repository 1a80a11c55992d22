using System;
using System.Linq;
using VALMEBEX.WebSync;
using Xunit;

namespace LobbyCentral.Tests
{
    public class SiteJobTests
    {
        [Fact]
        public void AGetWithNoBodyAnswersOk()
        {
            Assert.Equal("OK", Site.Send("GET", null).Body);
        }

        [Fact]
        public void HandshakeGivesAClientAndTheCommonConnectionTypes()
        {
            var reply = Site.Post("[{\"channel\":\"/meta/handshake\",\"id\":\"1\",\"supportedConnectionTypes\":[\"long-polling\",\"callback-polling\"]}]").Single();
            Assert.True(reply.Successful);
            Assert.NotNull(reply.ClientId);
            Assert.NotNull(reply.SessionId);
            Assert.Equal("1", reply.Id);
            Assert.Equal(new[] { ConnectionType.LongPolling }, reply.SupportedConnectionTypes);

            var none = Site.Post("[{\"channel\":\"/meta/handshake\",\"supportedConnectionTypes\":[\"callback-polling\"]}]").Single();
            Assert.False(none.Successful);
            Assert.StartsWith("702::", none.Error);
        }
    }
}
