/*
 * Runs the site's request handler in process by building fake HTTP objects and blocking until the
 * handler's asynchronous completion callback fires. Site applies short server settings once in its
 * static constructor, then turns a method, body, query and headers into a FakeContext. FakeRequest
 * supplies those values to the handler and FakeResponse captures the bytes and headers it writes,
 * so tests can read them afterwards. Post and Handshake add JSON message batches on top, and
 * Client keeps the ids from a handshake so its later requests carry them. The server configuration
 * is process-wide, so the assembly attribute turns off test parallelization and tests run one at a
 * time.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using VALMEBEX.Server;
using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LobbyCentral.Tests
{
    /// <summary>
    /// The site in process: requests go through RequestHandler as the site's handler mapping
    /// hands them on, with a fake HttpContext.
    /// </summary>
    public static class Site
    {
        /// <summary>
        /// Because Site declares a static constructor, the runtime runs it once, just before the
        /// first member of Site is used, so these settings apply before any request. The 5000 ms
        /// timeout is how long an empty connect is held, which the timeout test checks against 4 to
        /// 15 seconds. Calling ToString only makes sure the site's type, and so its assembly, is
        /// loaded; the handshake test then finds its Authenticate method among the BeforeConnect
        /// hooks.
        /// </summary>
        static Site()
        {
            // Short waits, so long-polls and idle clients end within a test.
            Config.Current.Server.Timeout = 5000;
            Config.Current.Server.LatencyBuffer = 1000;
            // The site's own assembly holds its event hooks.
            typeof(LobbyCentral_Online_Server.WebSync).ToString();
        }

        /// <summary>
        /// Sets the site up before anything loads the server.
        /// </summary>
        public static void Start() { }

        /// <summary>
        /// The thread waits up to 30 s for the handler's completion callback before failing the
        /// test. bytes takes precedence over body, and a null body with no bytes sends an empty
        /// stream, as the bodiless GET and OPTIONS tests need. level goes straight to the handler,
        /// and the returned context holds the captured response.
        /// </summary>
        public static FakeContext Send(string method, string body, string query = null, NameValueCollection headers = null, string contentType = "application/json", byte[] bytes = null, SessionAccessLevel level = SessionAccessLevel.None)
        {
            var context = new FakeContext(method, bytes ?? (body == null ? new byte[0] : Encoding.UTF8.GetBytes(body)), contentType, query, headers);
            var done = new ManualResetEvent(false);
            // The callback only signals the event, so the response is read on the test thread
            // after WaitOne returns.
            RequestHandler.BeginProcessRequestBase(context, result => done.Set(), null, level);
            Assert.True(done.WaitOne(30000), "The request was not answered.");
            return context;
        }

        /// <summary>
        /// The whole reply body is parsed as a batch, which can hold more than the sent messages,
        /// such as the deliveries returned by a connect.
        /// </summary>
        public static Message[] Post(string json, NameValueCollection headers = null, string query = null)
        {
            return Message.FromJsonMultiple(Send("POST", json, query, headers).Body);
        }

        /// <summary>
        /// Wraps the message in a one-element batch; Single throws unless the reply batch holds
        /// exactly one message.
        /// </summary>
        public static Message Post(Message message, NameValueCollection headers = null)
        {
            return Post(Message.ToJsonMultiple(new[] { message }), headers).Single();
        }

        /// <summary>
        /// Offers only long-polling, and a failed handshake fails the test with the server's error
        /// text. The headers are kept on the Client and sent again with each of its requests.
        /// </summary>
        public static Client Handshake(NameValueCollection headers = null)
        {
            var reply = Post(new Message(MetaChannels.Handshake) { SupportedConnectionTypes = new[] { ConnectionType.LongPolling } }, headers);
            Assert.True(reply.Successful, reply.Error);
            return new Client(reply.ClientId.Value, reply.SessionId.Value, headers);
        }
    }

    /// <summary>
    /// A handshaken client.
    /// </summary>
    public class Client
    {
        public Client(Guid clientId, Guid sessionId, NameValueCollection headers)
        {
            ClientId = clientId;
            SessionId = sessionId;
            Headers = headers;
        }

        public Guid ClientId { get; private set; }
        public Guid SessionId { get; private set; }
        /// <summary>
        /// May be null, in which case FakeRequest uses an empty collection.
        /// </summary>
        public NameValueCollection Headers { get; private set; }

        /// <summary>
        /// Writes this client's ids onto the message the caller passed in, changing that object,
        /// and expects a single reply.
        /// </summary>
        public Message Send(Message message)
        {
            message.ClientId = ClientId;
            message.SessionId = SessionId;
            return Site.Post(message, Headers);
        }

        public Message Subscribe(string channel, string tag = null)
        {
            return Send(new Message(MetaChannels.Subscribe) { Channel = channel, Tag = tag });
        }

        /// <summary>
        /// dataJson must already be JSON text, such as "1" or a quoted string.
        /// </summary>
        public Message Publish(string channel, string dataJson)
        {
            return Send(new Message(channel) { DataJson = dataJson });
        }

        /// <summary>
        /// Long-polls once and gives back the reply batch.
        /// </summary>
        public Message[] Connect(bool? acknowledgement = null)
        {
            // Posted as a raw batch instead of through Send because the reply can hold several
            // messages: the connect reply or the deliveries held for this client. A null
            // acknowledgement leaves the field unset, while the redelivery test passes false.
            var request = new Message(MetaChannels.Connect) { ClientId = ClientId, SessionId = SessionId, ConnectionType = ConnectionType.LongPolling, Acknowledgement = acknowledgement };
            return Site.Post(Message.ToJsonMultiple(new[] { request }), Headers);
        }
    }

    /// <summary>
    /// Only the members used here are overridden; any other HttpContextBase member throws
    /// NotImplementedException from the base class.
    /// </summary>
    public class FakeContext : HttpContextBase
    {
        private readonly FakeRequest _Request;
        private readonly FakeResponse _Response = new FakeResponse();
        private readonly Hashtable _Items = new Hashtable();

        public FakeContext(string method, byte[] body, string contentType, string query, NameValueCollection headers)
        {
            _Request = new FakeRequest(method, body, contentType, query, headers);
        }

        public override HttpRequestBase Request { get { return _Request; } }
        public override HttpResponseBase Response { get { return _Response; } }
        public override IDictionary Items { get { return _Items; } }
        public override System.Security.Principal.IPrincipal User { get; set; }

        /// <summary>
        /// ToArray copies the whole written stream whatever its position, so Body and BodyBytes can
        /// be read any number of times once the request has ended.
        /// </summary>
        public string Body { get { return Encoding.UTF8.GetString(_Response.Written.ToArray()); } }
        public byte[] BodyBytes { get { return _Response.Written.ToArray(); } }
        public string ContentType { get { return _Response.ContentType; } }
        public NameValueCollection ResponseHeaders { get { return _Response.Headers; } }
    }

    public class FakeRequest : HttpRequestBase
    {
        private readonly string _Method;
        private readonly Stream _Body;
        private readonly string _ContentType;
        private readonly NameValueCollection _Query;
        private readonly NameValueCollection _Headers;

        /// <summary>
        /// The query is parsed like a real query string, so values must be URL-encoded, as the
        /// callback-polling test does. A null query or null headers become empty collections.
        /// </summary>
        public FakeRequest(string method, byte[] body, string contentType, string query, NameValueCollection headers)
        {
            _Method = method;
            _Body = new MemoryStream(body);
            _ContentType = contentType;
            _Query = HttpUtility.ParseQueryString(query ?? string.Empty);
            _Headers = headers ?? new NameValueCollection();
        }

        public override string HttpMethod { get { return _Method; } }
        public bool Fail { get; set; }
        /// <summary>
        /// Once Fail is set, reading the body throws this IOException, whose message the 902 test
        /// expects to see in the reply error.
        /// </summary>
        public override Stream InputStream { get { if (Fail) throw new IOException("The connection was reset."); return _Body; } }
        /// <summary>
        /// The setter drops assignments, so the content type stays as constructed.
        /// </summary>
        public override string ContentType { get { return _ContentType; } set { } }
        public override NameValueCollection QueryString { get { return _Query; } }
        public override NameValueCollection Headers { get { return _Headers; } }
        public override bool IsAuthenticated { get { return false; } }
        public override Uri Url { get { return new Uri("http://127.0.0.1/request.ashx"); } }
    }

    /// <summary>
    /// The reply body reaches Written only through BinaryWrite, since that is the only write
    /// override.
    /// </summary>
    public class FakeResponse : HttpResponseBase
    {
        public readonly MemoryStream Written = new MemoryStream();
        private readonly NameValueCollection _Headers = new NameValueCollection();

        public override string ContentType { get; set; }
        public override int StatusCode { get; set; }
        /// <summary>
        /// Always true, so a held connect never sees its client go away.
        /// </summary>
        public override bool IsClientConnected { get { return true; } }
        public override NameValueCollection Headers { get { return _Headers; } }
        public override void BinaryWrite(byte[] buffer) { Written.Write(buffer, 0, buffer.Length); }
        /// <summary>
        /// Both header methods use Add, so a repeated name keeps every value and the indexer
        /// returns them joined with commas.
        /// </summary>
        public override void AppendHeader(string name, string value) { _Headers.Add(name, value); }
        public override void AddHeader(string name, string value) { _Headers.Add(name, value); }
    }
}
