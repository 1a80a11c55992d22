/*
 * Checks the message model directly, with no server involved. The tests cover JSON round trips of
 * message batches and how the channel decides the message type. They also cover how single
 * properties and their array forms fall back on each other, validation that can be switched off,
 * binary payloads and batches, subscription equality, record JSON and a few numeric and reflection
 * helpers. Each test builds its own values and shares no state with the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX;
using VALMEBEX.WebSync;
using Xunit;
using Record = VALMEBEX.WebSync.Record;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The rules of the message model that every request rests on.
    /// </summary>
    public class CoreModelTests
    {
        [Fact]
        public void AHandshakeAndAPublishBatchGoThroughJsonAndBack()
        {
            // The batch includes an unrecognized connection type, an unknown field and data
            // holding a date string and 1.50. These show what the reader drops and what it keeps
            // verbatim.
            var json = "[{\"channel\":\"/meta/handshake\",\"id\":\"7\",\"version\":\"1.0\",\"supportedConnectionTypes\":[\"long-polling\",\"websocket\",\"unknown\"],\"ext\":{\"auth\":{\"token\":\"x\"}},\"unknownField\":1},"
                + "{\"channel\":\"/chat\",\"clientId\":\"" + Guid.Empty + "\",\"data\":{\"at\":\"2020-01-01T00:00:00Z\",\"n\":1.50},\"tag\":\"t\"}]";
            var messages = Message.FromJsonMultiple(json);

            Assert.Equal("7", messages[0].Id);
            // "unknown" is missing from the result, so connection type names that are not
            // recognized are dropped.
            Assert.Equal(new[] { ConnectionType.LongPolling, ConnectionType.WebSocket }, messages[0].SupportedConnectionTypes);
            Assert.Equal("{\"token\":\"x\"}", messages[0].GetExtensionValueJson("auth"));
            Assert.Null(messages[0].ClientId);
            Assert.Null(messages[0].DataJson);
            // The data comes back as the same text, with the date still a string and 1.50
            // unchanged.
            Assert.Equal("{\"at\":\"2020-01-01T00:00:00Z\",\"n\":1.50}", messages[1].DataJson);

            var again = Message.FromJsonMultiple(Message.ToJsonMultiple(messages));
            // Writing, reading and writing again must give identical text, so a round trip neither
            // loses nor reorders anything.
            Assert.Equal(Message.ToJsonMultiple(messages), Message.ToJsonMultiple(again));
            Assert.Equal("t", again[1].Tag);
            Assert.Equal(Guid.Empty, again[1].ClientId);

            var reply = new Message(MetaChannels.Handshake) { Successful = true, Advice = new Advice { Reconnect = Reconnect.Retry, Interval = 0 }, Timestamp = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            // The expected text fixes the property order, writes interval 0 instead of leaving it
            // out, and gives the timestamp with milliseconds and a Z suffix.
            Assert.Equal("{\"channel\":\"/meta/handshake\",\"successful\":true,\"advice\":{\"reconnect\":\"retry\",\"interval\":0},\"timestamp\":\"2026-01-02T03:04:05.000Z\"}", reply.ToJson());
            Assert.Equal(reply.Timestamp, Message.FromJson(reply.ToJson()).Timestamp);

            Assert.Null(Message.FromJsonMultiple("not json"));
            // A lone object is refused just like non-JSON text, so FromJsonMultiple requires an
            // array.
            Assert.Null(Message.FromJsonMultiple("{\"channel\":\"/x\"}"));
        }

        [Fact]
        public void TheTypeFollowsTheChannel()
        {
            Assert.Equal(MessageType.Handshake, new Message("/meta/handshake").Type);
            Assert.True(new Message("/meta/handshake").IsConnect());
            Assert.Equal(MessageType.Connect, Message.FromJson("{\"channel\":\"/meta/connect\"}").Type);
            // A connect that carries Successful is typed Stream instead of Connect. The notify and
            // publish cases below switch to Stream in the same way once a notifying or publishing
            // client is set.
            Assert.Equal(MessageType.Stream, new Message("/meta/connect") { Successful = true }.Type);
            Assert.True(new Message("/meta/connect").IsStream());
            Assert.Equal(MessageType.Disconnect, new Message("/meta/disconnect").Type);
            Assert.Equal(MessageType.Bind, new Message("/meta/bind").Type);
            Assert.Equal(MessageType.Unbind, new Message("/meta/unbind").Type);
            Assert.Equal(MessageType.Subscribe, new Message("/meta/subscribe").Type);
            Assert.Equal(MessageType.Unsubscribe, new Message("/meta/unsubscribe").Type);
            Assert.Equal(MessageType.Notify, new Message("/meta/notify").Type);
            Assert.Equal(MessageType.Stream, new Message("/meta/notify") { NotifyingClient = new NotifyingClient() }.Type);
            Assert.Equal(MessageType.Service, new Message("/service/echo").Type);
            // The "/service" prefix is stripped from Channel, while Type still records it as
            // Service.
            Assert.Equal("/echo", new Message("/service/echo").Channel);
            Assert.Equal("/service/echo", MetaChannels.ConvertChannelToServiced("/echo"));
            Assert.Equal(MessageType.Publish, new Message("/chat").Type);
            Assert.Equal(MessageType.Stream, new Message("/chat") { PublishingClient = new PublishingClient() }.Type);
        }

        [Fact]
        public void ArrayFormsFallBackToTheirSingleForms()
        {
            var subscribe = Message.FromJson("{\"channel\":\"/meta/subscribe\",\"subscription\":\"/a\"}");
            Assert.Equal("/a", subscribe.Channel);
            // A single subscription also reads as a one-element Channels array.
            Assert.Equal(new[] { "/a" }, subscribe.Channels);
            Assert.True(subscribe.IsSubscribingTo("/a"));
            subscribe.Channels = new[] { "/b", "/c" };
            // Setting Channels leaves Channel at its earlier value, while the JSON written
            // afterwards carries the array.
            Assert.Equal("/a", subscribe.Channel);
            Assert.Equal(new[] { "/b", "/c" }, Message.FromJson(subscribe.ToJson()).Channels);

            Assert.Equal(new[] { "/chat" }, new Message("/chat").Channels);

            var bind = new Message("/meta/bind") { Record = new Record("k", "1") };
            Assert.Equal("k", bind.Records.Single().Key);
            Assert.Equal(new[] { "k" }, bind.Keys);
            Assert.True(bind.IsBindingTo("k"));

            var unbind = Message.FromJson("{\"channel\":\"/meta/unbind\",\"keys\":[\"a\",\"b\"]}");
            Assert.Equal(new[] { "a", "b" }, unbind.Records.Select(r => r.Key));
            // Key alone builds no Records, whereas a keys array read from JSON does.
            Assert.Null(new Message("/meta/bind") { Key = "k" }.Records);
        }

        [Fact]
        public void InvalidChannelsAndRecordsAreRefusedWhileValidationIsOn()
        {
            var message = new Message("/meta/subscribe");
            // With validation on, a channel without a leading slash, an empty channel inside an
            // array and a record with a null key are all refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => message.Channel = "no-slash");
            Assert.Throws<ArgumentException>(() => message.Channels = new[] { "/ok", "" });
            Assert.Throws<ArgumentException>(() => new Message("/meta/bind").Records = new[] { new Record(null) });
            // Turning Validate off lets the same value through unchanged.
            message.Validate = false;
            message.Channels = new[] { "no-slash" };
            Assert.Equal(new[] { "no-slash" }, message.Channels);
        }

        [Fact]
        public void BinaryPayloadsRoundTripAndSurviveCopyingAsJson()
        {
            // The bytes include 0 and 255, the two ends of the byte range.
            var bytes = new byte[] { 0, 1, 2, 255 };
            var publication = new Publication("/bin", bytes, "t");
            var request = Publication.ToMessages(new[] { publication }).Single();
            Assert.True(request.IsBinary);
            // Copying only DataJson into a new message is enough to get the bytes back, so the
            // binary marking lives in the data JSON itself.
            var delivery = new Message("/bin") { DataJson = request.DataJson };
            Assert.Equal(bytes, delivery.DataBytes);
            // Ordinary object data is not taken as binary.
            Assert.Null(new Message("/x") { DataJson = "{\"a\":1}" }.DataBytes);

            var batch = new[] { delivery, new Message("/meta/handshake") { Id = "1" } };
            var read = Message.FromBinaryMultiple(Message.ToBinaryMultiple(batch));
            Assert.Equal(bytes, read[0].DataBytes);
            Assert.Equal("/bin", read[0].BayeuxChannel);
            Assert.Equal("1", read[1].Id);
            Assert.False(read[1].IsBinary);
            // A malformed buffer gives null instead of throwing.
            Assert.Null(Message.FromBinaryMultiple(new byte[] { 0, 0, 0, 1, 9 }));
        }

        [Fact]
        public void SubscriptionsAreEqualOnChannelAndTag()
        {
            // Both entries stay in the set because their tags differ, one of them being null.
            var set = new HashSet<Subscription> { new Subscription("/a", "t"), new Subscription("/a", null) };
            Assert.Equal(2, set.Count);
            Assert.True(set.Remove(new Subscription("/a", "t")));
            Assert.False(set.Remove(new Subscription("/a", "other")));
            Assert.Equal(new Subscription("/a", null), set.Single());
        }

        [Fact]
        public void RecordJsonIsTheSameForTheSameRecord()
        {
            var record = new Record("k", "{\"b\":1}") { Private = true };
            Assert.Equal(record.ToJson(), record.Duplicate().ToJson());
            // Setting Private changes the JSON, so the flag is part of what is written.
            Assert.NotEqual(record.ToJson(), new Record("k", "{\"b\":1}").ToJson());
            var read = Record.FromJson(record.ToJson());
            Assert.True(read.Private);
            Assert.Equal("{\"b\":1}", read.ValueJson);
        }

        [Fact]
        public void HelpersDoNotFailOnEdgeValues()
        {
            // The test requires int.MinValue to come back unchanged, because its positive value
            // does not fit in an int.
            Assert.Equal(int.MinValue, MathAssistant.Abs(int.MinValue));
            Assert.Equal(5, MathAssistant.Abs(-5));
            // 65535 must survive the two-byte network order form and come back as a positive
            // value.
            Assert.Equal(65535, BitAssistant.ToIntegerFromShortNetwork(BitAssistant.GetShortBytesFromIntegerNetwork(65535), 0));
            Assert.Equal(-2, BitAssistant.ToIntegerNetwork(BitAssistant.GetIntegerBytesNetwork(-2), 0));
            // The invoker is built from the private static Throws method below.
            var invoker = DynamicCalls.GetMethodInvoker(typeof(CoreModelTests).GetMethod("Throws", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            // The method's own exception must come out of the invoker unwrapped, with its message
            // intact.
            Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => invoker(null, new object[] { null, "boom" })).Message);
        }

        private static void Throws(object sender, string message)
        {
            throw new InvalidOperationException(message);
        }
    }
}
