using System.Web;

namespace VALMEBEX.Server
{
    /// <summary>
    /// Cross-origin resource sharing (CORS) headers, for requests sent from pages of another origin.
    /// </summary>
    public static class CrossOriginResourceSharing
    {
        private const string AllowedHeaders = "Content-Type, X-VALMEBEX-DomainKey, X-VALMEBEX-DomainName, X-VALMEBEX-DisableBinary";

        /// <summary>
        /// Gets whether the request comes from a page of another origin.
        /// </summary>
        public static bool RequiresCORSHeaders(HttpContextBase context)
        {
            return !string.IsNullOrEmpty(context.Request.Headers["Origin"]);
        }

        /// <summary>
        /// Allows the request's origin, for the request itself and for its preflight.
        /// </summary>
        public static void AddCORSHeaders(HttpContextBase context)
        {
            var response = context.Response;
            var requestedHeaders = context.Request.Headers["Access-Control-Request-Headers"];
            response.AppendHeader("Access-Control-Allow-Origin", context.Request.Headers["Origin"]);
            response.AppendHeader("Access-Control-Allow-Credentials", "true");
            response.AppendHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.AppendHeader("Access-Control-Allow-Headers", string.IsNullOrEmpty(requestedHeaders) ? AllowedHeaders : requestedHeaders);
        }
    }
}
