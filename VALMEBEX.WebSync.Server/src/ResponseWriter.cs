namespace VALMEBEX.WebSync.Server
{
    using System;
    using System.Collections.Specialized;
    using System.Text;
    using System.Web;
    using VALMEBEX.Server;
    using Logger = VALMEBEX.Server.Logger;

    /// <summary>
    /// Used to write responses and associated headers.
    /// </summary>
    internal class ResponseWriter
    {
        /// <summary>
        /// Writes a string to the response.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <param name="text">The text to write.</param>
        /// <param name="contentType">The response content type.</param>
        public static void WriteText(HttpContextBase context, string text, string contentType = "text/plain")
        {
            Write(context, Encoding.UTF8.GetBytes(text), contentType);
        }

        /// <summary>
        /// Writes responses to the wire.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <param name="requests">The original requests.</param>
        /// <param name="responses">The original responses.</param>
        public static void WriteMessages(HttpContextBase context, Message[] requests, Message[] responses)
        {
            string callbackName;
            bool requiresCallbackPolling = CallbackPolling.RequiresCallbackPolling(context, out callbackName);

            bool disableBinary = context.Request.Headers["X-VALMEBEX-DisableBinary"] == "true" ? true : requiresCallbackPolling;

            // process requests
            if (!disableBinary)
            {
                if (requests != null)
                {
                    foreach (Message request in requests)
                    {
                        if (request.DisableBinary == true)
                        {
                            disableBinary = true;
                            break;
                        }
                    }
                }
            }

            // process responses
            if (!disableBinary)
            {
                foreach (Message response in responses)
                {
                    if (response.DisableBinary == true || !response.IsBinary)
                    {
                        disableBinary = true;
                        break;
                    }
                }
            }

            byte[] data;
            string contentType;

            if (disableBinary)
            {
                GetJsonContentTypeAndData(responses, requiresCallbackPolling, callbackName, out contentType, out data);
            }
            else
            {
                try
                {
                    GetBinaryContentTypeAndData(responses, out contentType, out data);
                }
                catch (Exception e)
                {
                    Logger.Log.Error("Content detected as binary could not be serialized as binary.", e);

                    GetJsonContentTypeAndData(responses, requiresCallbackPolling, callbackName, out contentType, out data);
                }
            }

            Write(context, data, contentType);
        }

        /// <summary>
        /// Gets the content type and data for JSON-supported content.
        /// </summary>
        /// <param name="responses">The responses to serialize.</param>
        /// <param name="requiresCallbackPolling">Whether callback polling has been requested.</param>
        /// <param name="callbackName">The name of the callback, if applicable.</param>
        /// <param name="contentType">The content type.</param>
        /// <param name="data">The resulting data.</param>
        private static void GetJsonContentTypeAndData(Message[] responses, bool requiresCallbackPolling, string callbackName, out string contentType, out byte[] data)
        {
            string content = Message.ToJsonMultiple(responses);
            string text;

            if (requiresCallbackPolling)
            {
                NameValueCollection headers = new NameValueCollection();
                contentType = "text/javascript";
                CallbackPollingResponse callbackPollingResponse = new CallbackPollingResponse()
                {
                    Content = content,
                    Headers = new CallbackPollingHeaders(headers),
                    StatusCode = 200
                };
                text = string.Format("if({0}){0}({1});", callbackName, callbackPollingResponse.ToJson());
            }
            else
            {
                contentType = "application/json";
                text = content;
            }

            data = Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Gets the content type and data for binary-supported content.
        /// </summary>
        /// <param name="responses">The responses to serialize.</param>
        /// <param name="contentType">The content type.</param>
        /// <param name="data">The resulting data.</param>
        private static void GetBinaryContentTypeAndData(Message[] responses, out string contentType, out byte[] data)
        {
            contentType = "application/octet-stream";
            data = Message.ToBinaryMultiple(responses);
        }

        /// <summary>
        /// Writes the content data to the wire.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <param name="data">The content to write.</param>
        /// <param name="contentType">The content type.</param>
        private static void Write(HttpContextBase context, byte[] data, string contentType)
        {
            context.Response.ContentType = contentType;
            context.Response.BinaryWrite(data);
        }
    }
}
