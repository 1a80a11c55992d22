/*
 * Checks the site's request handling end to end through Site. The tests cover a bodiless GET, an
 * error raised while reading the body, handshake, held connects and redelivery, subscriptions,
 * publication, bound records, notify, service channels and refused ids. Most tests handshake fresh
 * clients and drive them with Client calls, so each request passes through a FakeContext and is
 * parsed back from its JSON body. Several tests wait out a held connect, which lasts about the
 * 5000 ms set in Site's static constructor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.WebSync;
using Xunit;
using Record = VALMEBEX.WebSync.Record;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The requests the started site answers, each through RequestHandler.
    /// </summary>
    public class SiteRequestTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before each one. Only the first
        /// call has an effect, because it triggers Site's static constructor.
        /// </summary>
        public SiteRequestTests()
        {
            Site.Start();
        }

        [Fact]
        public void AGetWithNoBodyAnswersOk()
        {
            // A GET with no body and no query is answered with the plain text OK, sent as
            // text/html.
            var context = Site.Send("GET", null);
            Assert.Equal("OK", context.Body);
            Assert.Equal("text/html", context.ContentType);
        }

        [Fact]
        public void ARequestThatFailsBeforeProcessingIsAnsweredWith902()
        {
            // Built by hand instead of through Site.Send so that Fail can be set before the
            // handler reads the body. The expected error is the code followed by the IOException
            // message.
            var context = new FakeContext("POST", new byte[0], "application/json", null, null);
            ((FakeRequest)context.Request).Fail = true;
            var done = new ManualResetEvent(false);
            VALMEBEX.WebSync.Server.RequestHandler.BeginProcessRequestBase(context, result => done.Set(), null, VALMEBEX.Server.SessionAccessLevel.None);
            Assert.True(done.WaitOne(5000));
            Assert.Equal("902::The connection was reset.", Message.FromJsonMultiple(context.Body).Single().Error);
        }

        [Fact]
        public void HandshakeGivesAClientAndTheCommonConnectionTypes()
        {
            // Offers two connection types, but the reply lists only long-polling, and it echoes
            // the request id 1.
            var reply = Site.Post("[{\"channel\":\"/meta/handshake\",\"id\":\"1\",\"supportedConnectionTypes\":[\"long-polling\",\"callback-polling\"]}]").Single();
            Assert.True(reply.Successful);
            Assert.NotNull(reply.ClientId);
            Assert.NotNull(reply.SessionId);
            Assert.Equal("1", reply.Id);
            Assert.Equal(new[] { ConnectionType.LongPolling }, reply.SupportedConnectionTypes);

            // Reads the library's non-public static hook table by reflection. BeforeConnect maps
            // to a list of hook objects, each with a MethodInfo property, and one of them must be
            // the site's Authenticate. If the field is renamed, GetField returns null and this
            // line throws.
            var hooks = (System.Collections.Hashtable)typeof(VALMEBEX.WebSync.Server.RequestHandler).Assembly.GetType("VALMEBEX.WebSync.Server.RequestManager")
                .GetField("EventMethodInfosMapping", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Contains(((System.Collections.IEnumerable)hooks[VALMEBEX.WebSync.Server.EventType.BeforeConnect]).Cast<object>(),
                hook => ((System.Reflection.MethodInfo)hook.GetType().GetProperty("MethodInfo").GetValue(hook)) == typeof(LobbyCentral_Online_Server.WebSync).GetMethod("Authenticate"));

            // With no connection type in common, the handshake fails.
            var none = Site.Post("[{\"channel\":\"/meta/handshake\",\"supportedConnectionTypes\":[\"callback-polling\"]}]").Single();
            Assert.False(none.Successful);
            Assert.StartsWith("702::", none.Error);
        }

        [Fact]
        public void ConnectIsHeldUntilAMessageArrivesAndAnUnacknowledgedDeliveryComesAgain()
        {
            var client = Site.Handshake();
            var publisher = Site.Handshake();
            client.Subscribe("/held");
            // Connect blocks until something arrives or the timeout passes, so it runs on a worker
            // thread. Still being open after 500 ms shows that the server holds it.
            var connect = Task.Run(() => client.Connect());
            Thread.Sleep(500);
            Assert.False(connect.IsCompleted);
            // The publication ends the held connect, whose reply batch is just that one delivery.
            publisher.Publish("/held", "1");
            var delivered = connect.Result;
            Assert.Equal("/held", delivered.Single().Channel);

            // Passing false reports the last batch as not received, so this connect gets the same
            // data, 1, again.
            var again = client.Connect(false);
            Assert.Equal("1", again.Single().DataJson);
        }

        [Fact]
        public void ConnectWithNothingToDeliverEndsAtTheTimeout()
        {
            var client = Site.Handshake();
            var started = DateTime.UtcNow;
            // With the 5000 ms timeout, an empty connect returns a successful bare connect reply
            // after about 5 s. The range of 4 to 15 s leaves room for slow runs.
            var reply = client.Connect().Single();
            Assert.True(reply.Successful);
            Assert.Equal(MetaChannels.Connect, reply.BayeuxChannel);
            Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 4, 15);
        }

        [Fact]
        public void SubscribeAndUnsubscribeSeveralChannelsWithATag()
        {
            var client = Site.Handshake();
            // One subscribe carries both channels with tag t, so the server then holds two
            // subscriptions for this client.
            var subscribed = client.Send(new Message(MetaChannels.Subscribe) { Channels = new[] { "/a", "/b" }, Tag = "t" });
            Assert.True(subscribed.Successful);
            Assert.Equal(new[] { "/a", "/b" }, subscribed.Channels);
            Assert.Equal(2, VALMEBEX.WebSync.Server.WebSyncServer.GetSubscriptions(client.ClientId).Count());

            // Unsubscribing /a with the same tag leaves only /b.
            var unsubscribed = client.Send(new Message(MetaChannels.Unsubscribe) { Channel = "/a", Tag = "t" });
            Assert.True(unsubscribed.Successful);
            Assert.Equal(new[] { "/b" }, VALMEBEX.WebSync.Server.WebSyncServer.GetSubscriptions(client.ClientId).Select(s => s.Channel));
        }

        [Fact]
        public void APublicationReachesEachSubscriberWithThePublishersPublicRecords()
        {
            var first = Site.Handshake();
            var second = Site.Handshake();
            var publisher = Site.Handshake();
            first.Subscribe("/news");
            second.Subscribe("/news");
            // The publisher binds two records before publishing, and subscribers must not see the
            // one marked Private.
            publisher.Send(new Message(MetaChannels.Bind) { Records = new[] { new Record("name", "\"ann\""), new Record("secret", "1") { Private = true } } });

            var reply = publisher.Publish("/news", "{\"text\":\"hi\"}");
            Assert.True(reply.Successful);
            // Each subscriber connects in turn and gets exactly the one publication, with the
            // publisher's id and only its public key, name.
            foreach (var subscriber in new[] { first, second })
            {
                var delivery = subscriber.Connect().Single();
                Assert.Equal("{\"text\":\"hi\"}", delivery.DataJson);
                Assert.Equal(publisher.ClientId, delivery.PublishingClient.ClientId);
                Assert.Equal(new[] { "name" }, delivery.PublishingClient.BoundRecords.Keys);
            }
        }

        [Fact]
        public void BindAndUnbindRecords()
        {
            var client = Site.Handshake();
            var bound = client.Send(new Message(MetaChannels.Bind) { Record = new Record("room", "7") });
            Assert.True(bound.Successful);
            // GetBindings reads the server side directly, and the value comes back as JSON text,
            // here 7.
            Assert.Equal("7", VALMEBEX.WebSync.Server.WebSyncServer.GetBindings(client.ClientId).GetValueJson("room"));

            // Unbinding needs only the key, after which the client has no bindings.
            var unbound = client.Send(new Message(MetaChannels.Unbind) { Key = "room" });
            Assert.True(unbound.Successful);
            Assert.Equal(0, VALMEBEX.WebSync.Server.WebSyncServer.GetBindings(client.ClientId).Count);
        }

        [Fact]
        public void NotifyReachesOneClientById()
        {
            var target = Site.Handshake();
            var other = Site.Handshake();
            var sender = Site.Handshake();
            // The notify names its target by client id only; the target needs no subscription.
            Assert.True(sender.Send(new Message(MetaChannels.Notify) { NotifyClientId = target.ClientId, DataJson = "\"ping\"" }).Successful);

            var delivery = target.Connect().Single();
            Assert.Equal("\"ping\"", delivery.DataJson);
            Assert.Equal(sender.ClientId, delivery.NotifyingClient.ClientId);
            // The other client gets nothing: its connect ends at the timeout with a bare connect
            // reply, which adds about 5 s to this test.
            Assert.Equal(MetaChannels.Connect, Task.Run(() => other.Connect()).Result.Single().BayeuxChannel);
        }

        [Fact]
        public void AServiceReplyReachesTheCallerOnly()
        {
            var caller = Site.Handshake();
            var listener = Site.Handshake();
            listener.Subscribe("/service/echo");
            // A message on a /service channel is answered in the caller's own reply, which carries
            // the channel and the data 42.
            var reply = caller.Send(new Message("/service/echo") { DataJson = "42" });
            Assert.True(reply.Successful);
            Assert.Equal("/service/echo", reply.BayeuxChannel);
            Assert.Equal("42", reply.DataJson);
            // The subscribed listener gets no copy, so its connect times out with a bare connect
            // reply.
            Assert.Equal(MetaChannels.Connect, listener.Connect().Single().BayeuxChannel);
        }

        [Fact]
        public void DisconnectEndsTheClientAndBadIdsAreRefused()
        {
            var client = Site.Handshake();
            Assert.True(client.Send(new Message(MetaChannels.Disconnect)).Successful);
            // After a disconnect, the same ids are refused.
            Assert.StartsWith("604::", client.Publish("/after", "1").Error);

            var other = Site.Handshake();
            // A real client id paired with a random session id is refused as well.
            var wrongSession = Site.Post(new Message("/x") { ClientId = other.ClientId, SessionId = Guid.NewGuid() });
            Assert.StartsWith("604::", wrongSession.Error);
            // Ids are read per message. The first message in the batch carries them and succeeds,
            // while the second carries none and is refused, so later messages do not take on the
            // first one's ids.
            var noClient = Site.Post("[{\"channel\":\"/x\",\"clientId\":\"" + other.ClientId + "\",\"sessionId\":\"" + other.SessionId + "\",\"data\":1},{\"channel\":\"/meta/subscribe\",\"subscription\":\"/y\"}]");
            Assert.True(noClient[0].Successful);
            Assert.StartsWith("603::", noClient[1].Error);
        }
    }
}
