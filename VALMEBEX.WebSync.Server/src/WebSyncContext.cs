using System;
using System.Collections;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Web;
using System.Web.Caching;
using System.Web.Profile;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Represents a context that can be used by the bridge.
	/// </summary>
	public class WebSyncContext : WebSyncContextBase
	{
		/// <summary>
		/// All members forward to this wrapped context, so it must be non-null before any property
		/// is read.
		/// </summary>
		internal WebSyncContextBase Context { get; set; }

		/// <summary>
		/// Returns the original context object.
		/// </summary>
		public override object OriginalContext { get { return this.Context.OriginalContext; } }

		/// <summary>
		/// Initializes a new instance of the WebSyncContext class.
		/// </summary>
		/// <param name="context">The context to use.</param>
		public WebSyncContext(WebSyncContextBase context)
		{
			// Keeps the given context as is; a null argument is not checked here and would fail on
			// the first property read.
			this.Context = context;
		}

		/// <summary>
		/// Gets the anonymous ID.
		/// </summary>
		public override string AnonymousID { get { return this.Context.AnonymousID; } }
		/// <summary>
		/// Gets the application path.
		/// </summary>
		public override string ApplicationPath { get { return this.Context.ApplicationPath; } }
		/// <summary>
		/// Gets the cache.
		/// </summary>
		public override System.Web.Caching.Cache Cache { get { return this.Context.Cache; } }
		/// <summary>
		/// Gets the client certificate.
		/// </summary>
		public override HttpClientCertificate ClientCertificate { get { return this.Context.ClientCertificate; } }
		/// <summary>
		/// Gets the cookies.
		/// </summary>
		public override HttpCookieCollection Cookies { get { return this.Context.Cookies; } }
		/// <summary>
		/// Gets information about the server file path.
		/// </summary>
		public override string FilePath { get { return this.Context.FilePath; } }
		/// <summary>
		/// Gets the headers.
		/// </summary>
		public override NameValueCollection Headers { get { return this.Context.Headers; } }
		/// <summary>
		/// Gets whether the request is authenticated.
		/// </summary>
		public override bool IsAuthenticated { get { return this.Context.IsAuthenticated; } }
		/// <summary>
		/// Gets whether the client is connected.
		/// </summary>
		public override bool IsClientConnected { get { return this.Context.IsClientConnected; } }
		/// <summary>
		/// Gets whether debugging is enabled.
		/// </summary>
		public override bool IsDebuggingEnabled { get { return this.Context.IsDebuggingEnabled; } }
		/// <summary>
		/// Gets whether the request is local.
		/// </summary>
		public override bool IsLocal { get { return this.Context.IsLocal; } }
		/// <summary>
		/// Gets whether the connection is secure.
		/// </summary>
		public override bool IsSecureConnection { get { return this.Context.IsSecureConnection; } }
		/// <summary>
		/// Gets the items collection.
		/// </summary>
		public override IDictionary Items { get { return this.Context.Items; } }
		/// <summary>
		/// Gets the logon user identity.
		/// </summary>
		public override WindowsIdentity LogonUserIdentity { get { return this.Context.LogonUserIdentity; } }
		/// <summary>
		/// Gets the path.
		/// </summary>
		public override string Path { get { return this.Context.Path; } }
		/// <summary>
		/// Gets additional path information.
		/// </summary>
		public override string PathInfo { get { return this.Context.PathInfo; } }
		/// <summary>
		/// Gets the profile.
		/// </summary>
		public override ProfileBase Profile { get { return this.Context.Profile; } }
		/// <summary>
		/// Gets the query string.
		/// </summary>
		public override NameValueCollection QueryString { get { return this.Context.QueryString; } }
		/// <summary>
		/// Gets the raw url.
		/// </summary>
		public override string RawUrl { get { return this.Context.RawUrl; } }
		/// <summary>
		/// Gets the request uri.
		/// </summary>
		public override Uri RequestUri { get { return this.Context.RequestUri; } }
		/// <summary>
		/// Returns server variables.
		/// </summary>
		public override NameValueCollection ServerVariables { get { return this.Context.ServerVariables; } }
		/// <summary>
		/// Gets the session.
		/// </summary>
		public override HttpSessionStateBase Session { get { return this.Context.Session; } }
		/// <summary>
		/// Gets a timestamp.
		/// </summary>
		public override DateTime Timestamp { get { return this.Context.Timestamp; } }
		/// <summary>
		/// Gets a referrer url.
		/// </summary>
		public override Uri UrlReferrer { get { return this.Context.UrlReferrer; } }
		/// <summary>
		/// Gets the user.
		/// </summary>
		public override IPrincipal User { get { return this.Context.User; } }
		/// <summary>
		/// Gets the user agent.
		/// </summary>
		public override string UserAgent { get { return this.Context.UserAgent; } }
		/// <summary>
		/// Gets the user host address.
		/// </summary>
		public override string UserHostAddress { get { return this.Context.UserHostAddress; } }
		/// <summary>
		/// Gets the user host name.
		/// </summary>
		public override string UserHostName { get { return this.Context.UserHostName; } }
		/// <summary>
		/// Gets user languages.
		/// </summary>
		public override string[] UserLanguages { get { return this.Context.UserLanguages; } }
	}
}
