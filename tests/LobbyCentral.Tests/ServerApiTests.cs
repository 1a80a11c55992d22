/*
 * Drives the server through the Site helpers and the static WebSyncServer API. Hooks supplies the
 * event handlers, and tests read its static queues and Matched value. Some tests swap the shared
 * RequestHandler.RequestManager or Config.Current settings and restore them in finally blocks, so
 * later tests see the original state. Several tests rely on timing: one waits for a background
 * hook, one for the idler and one for a held connect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Server;
using Xunit;
using Record = VALMEBEX.WebSync.Record;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The server-side API, publisher posts, hooks, domains, idle clients and shutdown.
    /// </summary>
    public class ServerApiTests
    {
        public ServerApiTests()
        {
            Site.Start();
        }

        [Fact]
        public void TheServerApiReachesClientsAndAnswersQueries()
        {
            var client = Site.Handshake();
            // Each server-side call succeeds at once, and its effects queue until the client's
            // next connect.
            Assert.True(WebSyncServer.Subscribe(client.ClientId, "/api/news"));
            Assert.True(WebSyncServer.Bind(client.ClientId, "team", "\"red\"", true));
            Assert.True(WebSyncServer.Publish("/api/news", "1").Successful);
            Assert.True(WebSyncServer.Notify(client.ClientId, "2").Successful);

            var delivered = client.Connect();
            // The server's bind reaches the client as a message tagged "fm.server", whose data is
            // itself a message carrying the record.
            var told = delivered.Single(m => m.Tag == "fm.server");
            Assert.Equal("team", Message.FromJson(told.DataJson).Records.Single().Key);
            Assert.Equal("1", delivered.Single(m => m.BayeuxChannel == "/api/news").DataJson);
            // The plain notify has no tag, which tells it apart from the bind notice.
            Assert.Equal("2", delivered.Single(m => m.IsNotify() && m.Tag == null).DataJson);

            Assert.Equal(client.SessionId, WebSyncServer.GetClient(client.ClientId).SessionId);
            Assert.Contains(client.ClientId, WebSyncServer.GetClientIds());
            Assert.Equal(WebSyncServer.GetClientIds().Length, WebSyncServer.GetClientCount());
            Assert.Equal(new[] { client.ClientId }, WebSyncServer.GetSubscribedClientIds("/api/news"));
            Assert.Equal(1, WebSyncServer.GetSubscribedClientCount("/api/news"));
            Assert.Equal(client.ClientId, WebSyncServer.GetBoundClients(new Record("team", "\"red\"")).Single().ClientId);
            // A record given only by key finds the client bound with the value "\"red\"".
            Assert.Equal(1, WebSyncServer.GetBoundClientCount(new Record("team")));

            Assert.True(WebSyncServer.Unsubscribe(client.ClientId, "/api/news"));
            Assert.True(WebSyncServer.Unbind(client.ClientId, "team"));
            Assert.Empty(WebSyncServer.GetSubscriptions(client.ClientId));
            Assert.Equal(0, WebSyncServer.GetBindings(client.ClientId).Count);
        }

        [Fact]
        public void PublisherPostsNeedAllowPublishers()
        {
            var client = Site.Handshake();
            client.Subscribe("/publisher");
            var batch = "[{\"channel\":\"/publisher\",\"id\":\"p1\",\"data\":\"from the back end\"}]";
            // Without AllowPublishers, a post with no client id fails with an error starting
            // "606::".
            Assert.StartsWith("606::", Site.Post(batch).Single().Error);

            var loaded = RequestHandler.RequestManager;
            Config.Current.Server.AllowPublishers = true;
            try
            {
                // The setting is changed before a new RequestManager is built over the same
                // provider. The finally block restores both.
                RequestHandler.RequestManager = new RequestManager(loaded.Provider);
                var reply = Site.Post(batch).Single();
                Assert.True(reply.Successful);
                Assert.Equal("p1", reply.Id);
                // A publisher notify names its target with notifyClientId and needs no client id
                // of its own.
                Assert.True(Site.Post("[{\"channel\":\"/meta/notify\",\"notifyClientId\":\"" + client.ClientId + "\",\"data\":3}]").Single().Successful);
            }
            finally
            {
                Config.Current.Server.AllowPublishers = false;
                RequestHandler.RequestManager = loaded;
            }
            var delivered = client.Connect();
            // The publish and the notify reach the client in the order they were posted.
            Assert.Equal(new[] { "\"from the back end\"", "3" }, delivered.Select(m => m.DataJson));
        }

        [Fact]
        public void EveryEventFiresInOrder()
        {
            var client = Site.Handshake();
            // The client is registered in Traced before any event fires, so Trace records every
            // one of them.
            var events = Hooks.Traced.GetOrAdd(client.ClientId, new ConcurrentQueue<string>());
            var handshake = new Message(MetaChannels.Handshake) { SupportedConnectionTypes = new[] { ConnectionType.LongPolling } };
            handshake.SetExtensionValueJson("trace", "1");
            Site.Post(handshake);
            // Handshake events are named Connect here, with the two before-handlers in order and
            // then the after-handler.
            Assert.Equal(new[] { "BeforeConnect#1", "BeforeConnect#2", "AfterConnect" }, Hooks.Handshakes.Take(3));

            client.Subscribe("/trace");
            client.Send(new Message(MetaChannels.Bind) { Record = new Record("k", "1") });
            client.Publish("/trace", "1");
            client.Send(new Message(MetaChannels.Notify) { NotifyClientId = client.ClientId, DataJson = "1" });
            client.Send(new Message("/service/trace"));
            // The connect produces the Stream events checked below.
            client.Connect();
            client.Send(new Message(MetaChannels.Unbind) { Key = "k" });
            client.Send(new Message(MetaChannels.Unsubscribe) { Channel = "/trace" });
            client.Send(new Message(MetaChannels.Disconnect));

            var seen = events.ToArray();
            foreach (var name in new[] { "Subscribe", "Bind", "Publish", "Notify", "Service", "Stream", "Unbind", "Unsubscribe", "Disconnect" })
            {
                var first = Array.IndexOf(seen, "Before" + name + "#1");
                // "#2" must come right after "#1" for each event, proving the handler order.
                Assert.True(first >= 0 && seen[first + 1] == "Before" + name + "#2", name);
                Assert.Contains("After" + name, seen);
            }
        }

        [Fact]
        public void FiltersMatchChannelsKeysAndTargets()
        {
            var client = Site.Handshake();
            Assert.True(client.Publish("/hooks/rooms/42", "1").Successful);
            // Matched is shared, so each value is checked right after the call that sets it.
            Assert.Equal("42", Hooks.Matched);
            Assert.True(client.Send(new Message(MetaChannels.Bind) { Record = new Record("hook-seat", "1") }).Successful);
            Assert.Equal("seat", Hooks.Matched);
            client.Send(new Message(MetaChannels.Notify) { NotifyClientId = client.ClientId, DataJson = "\"hooked\"" });
            Assert.Equal(client.ClientId.ToString(), Hooks.Matched);
        }

        [Fact]
        public void HooksCanRefuseFailAndRunApart()
        {
            var client = Site.Handshake();
            // Text passed to Cancel comes back as the error after "801::".
            Assert.Equal("801::Not in this lobby.", client.Subscribe("/hooks/denied").Error);
            Assert.StartsWith("801::An unhandled exception was thrown by method Throw", client.Publish("/hooks/throw", "1").Error);
            Assert.Equal("801::Authentication required.", client.Subscribe("/hooks/secure").Error);

            Hooks.Later.Reset();
            Assert.True(client.Publish("/hooks/later", "1").Successful);
            // The publish returns before the fire-and-forget hook finishes. The hook is not yet
            // done at once but is done within 5 seconds.
            Assert.False(Hooks.Later.WaitOne(0));
            Assert.True(Hooks.Later.WaitOne(5000));
        }

        [Fact]
        public void HooksActForTheClientAndTheReplyCarriesTheServerActions()
        {
            var client = Site.Handshake();
            var reply = client.Subscribe("/hooks/join");
            // ServerActions lists the hook's subscribe and bind but not its publish.
            Assert.Equal(new[] { MetaChannels.Subscribe, MetaChannels.Bind }, reply.ServerActions.Select(m => m.BayeuxChannel));
            Assert.Contains("/hooks/joined", WebSyncServer.GetSubscriptions(client.ClientId).Select(s => s.Channel));
            Assert.Equal("3", WebSyncServer.GetBindings(client.ClientId).GetValueJson("seat"));
            var welcome = client.Connect().Single();
            Assert.Equal("\"welcome\"", welcome.DataJson);
            // The welcome publication names the joining client as its publisher.
            Assert.Equal(client.ClientId, welcome.PublishingClient.ClientId);
        }

        [Fact]
        public void DomainsDoNotShareMessages()
        {
            // Each client gets its own domain key header, which separates their traffic.
            var red = Site.Handshake(new NameValueCollection { { "X-VALMEBEX-DomainKey", Guid.NewGuid().ToString() } });
            var blue = Site.Handshake(new NameValueCollection { { "X-VALMEBEX-DomainKey", Guid.NewGuid().ToString() } });
            red.Subscribe("/domain");
            blue.Subscribe("/domain");
            // Blue's connect is held in the background while red publishes on the same channel.
            var blueConnect = Task.Run(() => blue.Connect());
            red.Publish("/domain", "\"red\"");
            Assert.Equal("\"red\"", red.Connect().Single().DataJson);
            // Blue's connect returns only the connect reply, without red's publication.
            Assert.Equal(MetaChannels.Connect, blueConnect.Result.Single().BayeuxChannel);
            // Red's ids posted without its domain header fail with an error starting "604::".
            Assert.StartsWith("604::", Site.Post(new Message("/domain") { ClientId = red.ClientId, SessionId = red.SessionId }).Error);
        }

        [Fact]
        public void AnIdleClientIsDisconnectedByTheIdler()
        {
            var client = Site.Handshake();
            var events = Hooks.Traced.GetOrAdd(client.ClientId, new ConcurrentQueue<string>());
            client.Subscribe("/idle");
            // The test polls every 500 ms for up to 20 seconds while the idler removes the client.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (WebSyncServer.GetClient(client.ClientId) != null && DateTime.UtcNow < deadline)
                Thread.Sleep(500);
            Assert.Null(WebSyncServer.GetClient(client.ClientId));
            // The idler is named as the source of the events it causes.
            Assert.Contains("BeforeUnsubscribe:Idler#1", events);
            Assert.Contains("AfterDisconnect:Idler", events);
        }

        [Fact]
        public void AClientLastActiveBeforeTheTickCountWrapsIdlesAfterIt()
        {
            // Tick counts wrap from int.MaxValue to int.MinValue. Going from MaxValue - 10 to
            // MinValue + 10 is 21 ticks elapsed, which is not idle. Going to MinValue + 100000 is
            // 100011 ticks, which is past the 60000 limit.
            var cache = new TickCache { Now = int.MaxValue - 10 };
            var clientId = Guid.NewGuid();
            cache.AddClient(clientId, Guid.NewGuid(), Guid.NewGuid());
            cache.Now = int.MinValue + 10;
            Assert.Empty(cache.GetIdledClients(60000));
            cache.Now = int.MinValue + 100000;
            Assert.Equal(clientId, cache.GetIdledClients(60000).Single().ClientId);
        }

        private class TickCache : Cache
        {
            public int Now;

            /// <summary>
            /// Overriding the timestamp lets the test set the clock directly.
            /// </summary>
            protected override int GetCurrentTimestamp()
            {
                return Now;
            }
        }

        [Fact]
        public void ShutdownAnswersHeldConnectsAndStopsTheProvider()
        {
            var loaded = RequestHandler.RequestManager;
            // A separate provider is used so that stopping it leaves the loaded one running.
            var provider = RequestHandler.LoadProvider(typeof(InProcProvider));
            try
            {
                RequestHandler.RequestManager = new RequestManager(provider);
                var client = Site.Handshake();
                var connect = Task.Run(() => client.Connect());
                Thread.Sleep(500);
                // The private ShutdownMonitor is reached by reflection, and Stop(true) is the
                // immediate-shutdown call the ASP.NET hosting environment makes on an
                // IRegisteredObject.
                var monitor = (System.Web.Hosting.IRegisteredObject)typeof(Provider).GetField("ShutdownMonitor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(provider);
                monitor.Stop(true);
                Assert.True(connect.Wait(3000));
                // The held connect is answered with a bare connect reply within 3 seconds, and the
                // client is removed.
                Assert.Equal(MetaChannels.Connect, connect.Result.Single().BayeuxChannel);
                Assert.Null(WebSyncServer.GetClient(client.ClientId));
            }
            finally
            {
                RequestHandler.RequestManager = loaded;
            }
        }
    }
}
