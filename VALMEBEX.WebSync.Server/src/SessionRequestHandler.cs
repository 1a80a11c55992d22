/*
 * An asynchronous HTTP handler that asks ASP.NET for read-only session state and passes each
 * request to RequestHandler's shared begin and end methods with read session access.
 */
using System;
using System.Web.Routing;
using System.Web.SessionState;
using System.Web;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>Processes web requests in sync with respect to session state.</summary>
    /// <seealso cref="IReadOnlySessionState"/>
    /// <seealso cref="IRequiresSessionState"/>
    /// <seealso cref="RouteTable"/>
    public class SessionRequestHandler : IHttpAsyncHandler, IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            // Wrapping the context gives the shared code an HttpContextBase.
            return RequestHandler.BeginProcessRequestBase(new HttpContextWrapper(context), cb, extraData, VALMEBEX.Server.SessionAccessLevel.Read);
        }
        public void EndProcessRequest(IAsyncResult result)
        {
            // Expects the IAsyncResult that BeginProcessRequest returned.
            RequestHandler.EndProcessRequestBase(result);
        }
        public bool IsReusable
        {
            // The handler has no fields, so ASP.NET can reuse one instance.
            get { return true; }
        }
        public void ProcessRequest(HttpContext context)
        {
            // Requests are handled only through the asynchronous Begin and End pair.
            throw new NotSupportedException();
        }
    }
}
