using System;
using System.Net;
using System.Web;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Copies a request to another server and its reply back.
    /// </summary>
    public static class Proxy
    {
        /// <summary>
        /// Copies the headers of the incoming request to the outgoing one.
        /// </summary>
        public static void CopyRequest(HttpRequestBase request, HttpWebRequest webRequest)
        {
            foreach (string name in request.Headers.AllKeys)
            {
                if (WebHeaderCollection.IsRestricted(name))
                    continue;
                webRequest.Headers[name] = request.Headers[name];
            }
            webRequest.UserAgent = request.UserAgent;
            webRequest.Referer = request.Headers["Referer"];
            webRequest.Accept = request.Headers["Accept"];
        }

        /// <summary>
        /// Writes the body of the outgoing request.
        /// </summary>
        public static void SendRequestData(byte[] data, HttpWebRequest webRequest)
        {
            webRequest.ContentLength = data.Length;
            using (var stream = webRequest.GetRequestStream())
                stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Copies the status and headers of the reply to the response; the body is written by the caller.
        /// </summary>
        public static void CopyResponse(HttpWebResponse webResponse, HttpResponseBase response)
        {
            response.StatusCode = (int)webResponse.StatusCode;
            foreach (string name in webResponse.Headers.AllKeys)
            {
                if (WebHeaderCollection.IsRestricted(name, true) || name.Equals("Server", StringComparison.OrdinalIgnoreCase))
                    continue;
                response.AppendHeader(name, webResponse.Headers[name]);
            }
        }
    }
}
