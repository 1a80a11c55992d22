/*
 * Checks the ways the handler answers besides a plain JSON POST: CORS preflight and headers, the
 * postMessage frame page, callback polling over GET, and binary batches. Each test sends raw
 * requests through Site.Send and reads the content type, headers and body that FakeResponse
 * captured.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using VALMEBEX.WebSync;
using Xunit;

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The other ways in and out: CORS, the postMessage frame, callback polling and binary.
    /// </summary>
    public class TransportTests
    {
        [Fact]
        public void ACorsPreflightIsAnsweredEmptyWithTheCorsHeaders()
        {
            // The preflight reply has an empty body and echoes the Origin as the allowed origin
            // and the requested headers as the allowed headers.
            var headers = new NameValueCollection { { "Origin", "http://game.example" }, { "Access-Control-Request-Headers", "content-type" } };
            var preflight = Site.Send("OPTIONS", null, headers: headers);
            Assert.Empty(preflight.BodyBytes);
            Assert.Equal("http://game.example", preflight.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.Contains("POST", preflight.ResponseHeaders["Access-Control-Allow-Methods"]);
            Assert.Equal("content-type", preflight.ResponseHeaders["Access-Control-Allow-Headers"]);

            var post = Site.Send("POST", "[{\"channel\":\"/meta/handshake\",\"supportedConnectionTypes\":[\"long-polling\"]}]", headers: new NameValueCollection { { "Origin", "http://game.example" } });
            Assert.Equal("http://game.example", post.ResponseHeaders["Access-Control-Allow-Origin"]);
            Assert.True(Message.FromJsonMultiple(post.Body).Single().Successful);
            // Without an Origin header, no allow-origin header is set; the indexer returns null
            // for a name that is missing.
            Assert.Null(Site.Send("OPTIONS", null).ResponseHeaders["Access-Control-Allow-Origin"]);
        }

        [Fact]
        public void ThePostMessageFrameIsServed()
        {
            // The query type=pmf gets the frame page instead of message handling.
            var frame = Site.Send("GET", null, "type=pmf");
            Assert.Equal("text/html", frame.ContentType);
            Assert.Contains("postMessage", frame.Body);
        }

        [Fact]
        public void ACallbackPollingGetIsAnsweredWithTheCallbackWrappingTheReplies()
        {
            // The batch travels URL-encoded in the message parameter, and jsonp names the
            // callback.
            var message = Uri.EscapeDataString("[{\"channel\":\"/meta/handshake\",\"supportedConnectionTypes\":[\"long-polling\"]}]");
            var reply = Site.Send("GET", null, "jsonp=lobby.cb&message=" + message);
            Assert.Equal("text/javascript", reply.ContentType);
            // The replies are JSON-escaped into the content string of an object that also has
            // headers and statusCode 200. That object is passed to the callback only if the
            // callback exists.
            Assert.StartsWith("if(lobby.cb)lobby.cb({\"content\":\"[{\\\"channel\\\":\\\"/meta/handshake\\\"", reply.Body);
            Assert.EndsWith(",\"headers\":{},\"statusCode\":200});", reply.Body);

            // The value alert(1) is not used as a callback, so the reply comes back as plain JSON.
            Assert.Equal("application/json", Site.Send("GET", null, "jsonp=alert(1)&message=" + message).ContentType);
        }

        [Fact]
        public void ABinaryBatchIsParsedAndAnsweredInBinaryUnlessDisabled()
        {
            var client = Site.Handshake();
            var request = new Message("/bin") { ClientId = client.ClientId, SessionId = client.SessionId, DataBytes = new byte[] { 1, 2, 3 } };
            // The binary batch is sent with the application/octet-stream content type.
            var body = Message.ToBinaryMultiple(new[] { request });

            var binary = Site.Send("POST", null, contentType: "application/octet-stream", bytes: body);
            Assert.Equal("application/octet-stream", binary.ContentType);
            var reply = Message.FromBinaryMultiple(binary.BodyBytes).Single();
            Assert.True(reply.Successful);
            Assert.Equal(new byte[] { 1, 2, 3 }, reply.DataBytes);

            // With the disable-binary header set to true, the same binary request is answered in
            // JSON, with the bytes intact.
            var json = Site.Send("POST", null, contentType: "application/octet-stream", bytes: body, headers: new NameValueCollection { { "X-VALMEBEX-DisableBinary", "true" } });
            Assert.Equal("application/json", json.ContentType);
            Assert.Equal(new byte[] { 1, 2, 3 }, Message.FromJsonMultiple(json.Body).Single().DataBytes);

            // Setting DisableBinary on the message itself has the same effect without the header.
            request.DisableBinary = true;
            var disabled = Site.Send("POST", null, contentType: "application/octet-stream", bytes: Message.ToBinaryMultiple(new[] { request }));
            Assert.Equal("application/json", disabled.ContentType);
        }
    }
}
