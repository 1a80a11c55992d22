using System.Collections.Specialized;
using System.Web;
using System.Web.WebSockets;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Callback polling (JSONP): a GET whose query carries the messages ("message") and the name
    /// of a function ("jsonp") that the reply calls.
    /// </summary>
    public static class CallbackPolling
    {
        /// <summary>
        /// Gets whether the request asks for callback polling, and the name of its callback.
        /// </summary>
        public static bool RequiresCallbackPolling(HttpContextBase context, out string callbackName)
        {
            callbackName = context.Request.QueryString["jsonp"];
            if (!string.IsNullOrEmpty(callbackName) && VALMEBEX.WebSync.Server.OutputWriter.IsCallbackName(callbackName))
                return true;
            callbackName = null;
            return false;
        }

        /// <summary>
        /// Gets the headers of a request.
        /// </summary>
        public static NameValueCollection GetHeaders(HttpContextBase context)
        {
            return new NameValueCollection(context.Request.Headers);
        }

        /// <summary>
        /// Gets the headers of a WebSocket request.
        /// </summary>
        public static NameValueCollection GetHeaders(AspNetWebSocketContext context)
        {
            return new NameValueCollection(context.Headers);
        }
    }

    /// <summary>
    /// What a callback-polling reply hands to its callback.
    /// </summary>
    public class CallbackPollingResponse
    {
        public string Content { get; set; }
        public CallbackPollingHeaders Headers { get; set; }
        public int StatusCode { get; set; }

        public string ToJson()
        {
            return VALMEBEX.Serializer.SerializeObject(this, (response, json) =>
            {
                json["content"] = VALMEBEX.Serializer.SerializeString(response.Content);
                json["headers"] = response.Headers == null ? "null" : response.Headers.ToJson();
                json["statusCode"] = VALMEBEX.Serializer.SerializeInteger(response.StatusCode);
            });
        }
    }

    /// <summary>
    /// The headers of a callback-polling reply.
    /// </summary>
    public class CallbackPollingHeaders
    {
        private readonly NameValueCollection Headers;

        public CallbackPollingHeaders(NameValueCollection headers)
        {
            Headers = headers;
        }

        public string ToJson()
        {
            return VALMEBEX.Serializer.SerializeObject(Headers, (headers, json) =>
            {
                foreach (string name in headers.AllKeys)
                    json[name] = VALMEBEX.Serializer.SerializeString(headers[name]);
            });
        }
    }
}
