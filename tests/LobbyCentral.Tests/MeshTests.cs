/*
 * Tests the mesh layer. It checks that an announce survives conversion to bytes and back, that a
 * TCP connection ends its reads when the peer closes, and that a provider whose peers drop reports
 * the failure and shuts down. The constructor starts the shared test site before each test.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.WebSync.Server;
using Xunit;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The mesh's announces, its TCP connections and a provider whose peers drop.
    /// </summary>
    public class MeshTests
    {
        public MeshTests()
        {
            Site.Start();
        }

        [Fact]
        public void AnAnnounceCarriesAnIPv6AddressAndItsPort()
        {
            // An IPv6 address checks that the announce carries the full address and the port.
            var announce = MeshAnnounce.FromBytes(new MeshAnnounce(Guid.NewGuid(), IPAddress.Parse("fd00::2"), 7078).ToBytes());
            Assert.Equal(IPAddress.Parse("fd00::2"), announce.Address);
            Assert.Equal(7078, announce.TcpPort);
        }

        [Fact]
        public void AConnectionClosedByThePeerEndsTheReadsOnIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            var peer = new TcpClient("127.0.0.1", port);
            var server = new MeshTcpServer(listener.AcceptSocket());
            // Only two bytes are sent before closing, so the read meets a packet that was cut
            // short.
            peer.GetStream().Write(new byte[] { 0, 0 }, 0, 2);
            peer.Close();
            // The read runs on a task so that a hang shows up as a timeout instead of blocking the
            // test run.
            var read = Task.Run(() => server.Receive());
            Assert.True(read.Wait(5000), "A read of a half-sent packet did not end.");
            Assert.Null(read.Result);

            peer = new TcpClient("127.0.0.1", port);
            server = new MeshTcpServer(listener.AcceptSocket());
            var failed = new ManualResetEvent(false);
            server.ReceiveFailed += (sender, e) => failed.Set();
            // The second connection checks the background loop, which must raise ReceiveFailed
            // when the peer closes.
            server.StartReceiving();
            peer.Close();
            Assert.True(failed.WaitOne(5000), "The close was not reported.");
            listener.Stop();
        }

        [Fact]
        public void AProviderWhosePeersDropReportsItAndShutsDown()
        {
            // The UDP and TCP ports are fixed, so this test needs them free on the machine.
            var provider = new MeshProvider(new NameValueCollection { { "localAddress", "127.0.0.1" }, { "udpPort", "17977" }, { "tcpPorts", "17978" } });
            provider._Startup();
            try
            {
                // Two peers announce themselves over UDP, take the provider's connection and drop it.
                var peers = Enumerable.Range(0, 2).Select(i => new TcpListener(IPAddress.Loopback, 0)).ToArray();
                using (var udp = new UdpClient())
                {
                    foreach (var peer in peers)
                    {
                        peer.Start();
                        var announce = new MeshAnnounce(Guid.NewGuid(), IPAddress.Loopback, ((IPEndPoint)peer.LocalEndpoint).Port).ToBytes();
                        udp.Send(announce, announce.Length, "127.0.0.1", 17977);
                        // The provider connects out to each announced peer. The peer reads once,
                        // then closes and stops listening.
                        var accept = peer.AcceptSocketAsync();
                        Assert.True(accept.Wait(5000), "The provider did not connect to the peer.");
                        accept.Result.Receive(new byte[1024]);
                        accept.Result.Close();
                        peer.Stop();
                    }
                }

                var count = Task.Run(() => provider.GetGlobalClientCount(Guid.NewGuid()));
                // Waiting on the handle, not on Task.Wait, avoids throwing, so the fault can be
                // checked below.
                Assert.True(((IAsyncResult)count).AsyncWaitHandle.WaitOne(5000), "The mesh request did not end.");
                Assert.NotNull(count.Exception);
            }
            finally
            {
                // Shutdown runs in finally so the fixed ports are released even if an assertion
                // fails.
                provider.Shutdown();
            }
        }
    }
}
