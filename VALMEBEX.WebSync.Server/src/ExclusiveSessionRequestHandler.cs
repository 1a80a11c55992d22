using System;
using System.Web;
using System.Web.SessionState;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// An asynchronous http handler for asp.net that works in concert with the exclusive session Background Synchronization Server.
	/// </summary>
	public class ExclusiveSessionRequestHandler : IHttpAsyncHandler, IRequiresSessionState
	{
		/// <summary>
		/// Not supported.
		/// </summary>
		/// <param name="context"></param>
		public void ProcessRequest(HttpContext context) { throw new NotSupportedException(); }

        /// <summary>
		/// Gets a value indicating whether another request can use the IHttpHandler instance.
		/// </summary>
		/// <returns>true if the IHttpHandler instance is reusable; otherwise, false.</returns>
		public bool IsReusable { get { return true; } }

		/// <summary>
		/// Processes the request asynchronously.
		/// </summary>
		/// <param name="context">An HttpContext object that provides references to intrinsic server objects (for example, Request, Response, Session, and Server) that are used to service HTTP requests.</param>
		/// <param name="cb">The AsyncCallback to call when the asynchronous method call is complete.</param>
		/// <param name="extraData">Extra data.</param>
		/// <returns>An IAsyncResult that contains information about the status of the process.</returns>
		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData) { return RequestHandler.BeginProcessRequestBase(new HttpContextWrapper(context), cb, extraData, VALMEBEX.Server.SessionAccessLevel.Exclusive); }

		/// <summary>
		/// Provides an end method for an asynchronous process.
		/// </summary>
		/// <param name="result">The asynchronous result.</param>
		public void EndProcessRequest(IAsyncResult result) { RequestHandler.EndProcessRequestBase(result); }
	}
}
