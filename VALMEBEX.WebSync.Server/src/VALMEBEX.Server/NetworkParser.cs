using System.IO;
using System.Text;
using System.Web;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Reads the content of requests and replies: bytes when it is binary, JSON text otherwise.
    /// </summary>
    public static class NetworkParser
    {
        private const string BinaryContentType = "application/octet-stream";

        /// <summary>
        /// Reads a request's content. A request with no body may carry its messages in the query
        /// ("message"), as callback polling does. Both outputs are null when there is no content.
        /// </summary>
        public static void GetRequestContent(HttpRequestBase request, out byte[] contentBytes, out string contentJson)
        {
            GetContent(request.InputStream, request.ContentType, out contentBytes, out contentJson, true);
            if (contentBytes == null && contentJson == null)
                contentJson = request.QueryString["message"];
        }

        /// <summary>
        /// Reads content from a stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="contentType">The content type; binary content is read as bytes.</param>
        /// <param name="contentBytes">The binary content, or null.</param>
        /// <param name="contentJson">The text content, or null.</param>
        /// <param name="leaveOpen">Whether the stream stays open afterwards.</param>
        public static void GetContent(Stream stream, string contentType, out byte[] contentBytes, out string contentJson, bool leaveOpen)
        {
            contentBytes = null;
            contentJson = null;
            byte[] content;
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                content = buffer.ToArray();
            }
            if (!leaveOpen)
                stream.Close();
            if (content.Length == 0)
                return;
            if (contentType != null && contentType.StartsWith(BinaryContentType))
                contentBytes = content;
            else
                contentJson = Encoding.UTF8.GetString(content);
        }
    }
}
