namespace VALMEBEX.WebSync.Server {
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Security.Principal;
	using System.Web;
	using System.Web.Caching;
	using System.Web.Hosting;
	using System.Web.Profile;
	using VALMEBEX.Server;

	/// <summary>
	/// Provides access to the abstraction of the framework specific request context type.
	/// </summary>
	/// <seealso cref="WebSyncContext" />
	/// <seealso cref="IWebSyncContext" />
	public abstract class WebSyncContextBase {

		/// <summary>
		/// Gets the original context of type <see cref="Object" />.
		/// </summary>
		public abstract Object OriginalContext {
			get;
		}

		/// <summary>
		/// Gets the anonymous identifier for the request.
		/// </summary>
		/// <returns>The anonymous ID if available, otherwise null.</returns>
		public abstract string AnonymousID {
			get;
		}
		/// <summary>
		/// Gets the virtual root path of the current application.
		/// </summary>
		/// <returns>A virtual path.</returns>
		public abstract string ApplicationPath {
			get;
		}
		/// <summary>
		/// Gets the cache for the current HTTP request.
		/// </summary>
		/// <returns>The cache for the application.</returns>
		public abstract System.Web.Caching.Cache Cache {
			get;
		}
		/// <summary>
		/// Gets the security certificate for the client.
		/// </summary>
		/// <returns>An <see cref="HttpClientCertificate" /> instance that allows access to the client certificate provided by the client in a secure request, or an empty instance if there is no certificate.</returns>
		public abstract System.Web.HttpClientCertificate ClientCertificate {
			get;
		}
		/// <summary>
		/// Gets a collection of cookies.
		/// </summary>
		/// <returns>A <see cref="HttpCookieCollection" /> object.</returns>
		public abstract HttpCookieCollection Cookies {
			get;
		}
		/// <summary>
		/// Gets the virtual path of the current request.
		/// </summary>
		/// <returns>The URL virtual path.</returns>
		public abstract string FilePath {
			get;
		}
		/// <summary>
		/// Gets the collection of HTTP headers.
		/// </summary>
		/// <returns>The collection of HTTP headers.</returns>
		public abstract NameValueCollection Headers {
			get;
		}
		/// <summary>
		/// Gets a value indicating whether the request was authenticated.
		/// </summary>
		/// <returns>True if the request was authenticated; otherwise, false.</returns>
		public abstract bool IsAuthenticated {
			get;
		}
		/// <summary>
		/// Gets a value indicating whether the client is still connected to the server.
		/// </summary>
		/// <returns>True if the client is still connected to the server; otherwise, false.</returns>
		public abstract bool IsClientConnected {
			get;
		}
		/// <summary>
		/// Gets a value indicating whether the current HTTP request is in debug mode.
		/// </summary>
		/// <returns>True if the request is in debug mode; otherwise, false.</returns>
		public abstract bool IsDebuggingEnabled {
			get;
		}
		/// <summary>
		/// Gets a value indicating whether the request is from a local connection.
		/// </summary>
		/// <returns>True if the request is from a local connection; otherwise, false.</returns>
		public abstract bool IsLocal {
			get;
		}
		/// <summary>
		/// Gets a value indicating whether the HTTP connection uses secure sockets (HTTPS).
		/// </summary>
		/// <returns>True if the connection is a secure HTTPS connection; otherwise, false.</returns>
		public abstract bool IsSecureConnection {
			get;
		}
		/// <summary>
		/// Gets a key-value collection that is used to store and share data between a module and a handler during an HTTP request.
		/// </summary>
		/// <returns>A key-value collection aware of the HTTP request.</returns>
		public abstract IDictionary Items {
			get;
		}
		/// <summary>
		/// Gets the security identity of the current Microsoft Windows user account.
		/// </summary>
		/// <returns>A <see cref="WindowsIdentity" /> object that represents the current Windows user.</returns>
		public abstract WindowsIdentity LogonUserIdentity {
			get;
		}
		/// <summary>
		/// Gets the virtual path of the current request.
		/// </summary>
		/// <returns>The URL virtual path.</returns>
		public abstract string Path {
			get;
		}
		/// <summary>
		/// Gets additional path information for a resource with a URL extension.
		/// </summary>
		/// <returns>The extra path information, as specified by the client.</returns>
		public abstract string PathInfo {
			get;
		}
		/// <summary>
		/// Gets the user profile for the current request.
		/// </summary>
		/// <returns>The user profile for the current request.</returns>
		public abstract ProfileBase Profile {
			get;
		}
		/// <summary>
		/// Retrieves the query string for the current HTTP request.
		/// </summary>
		/// <returns>The query string for the current HTTP request.</returns>
		public abstract NameValueCollection QueryString {
			get;
		}
		/// <summary>
		/// Gets the raw URL of the current request.
		/// </summary>
		/// <returns>The raw URL of the current request.</returns>
		public abstract string RawUrl {
			get;
		}
		/// <summary>
		/// Gets the raw URL of the current request.
		/// </summary>
		/// <returns>The raw URL of the current request.</returns>
		public abstract Uri RequestUri {
			get;
		}
		/// <summary>
		/// Gets a collection of Web server variables.
		/// </summary>
		/// <returns>A collection of <see cref="NameValueCollection" /> instances containing Web server variables.</returns>
		public abstract NameValueCollection ServerVariables {
			get;
		}
		/// <summary>
		/// Gets the session-state collection provided by ASP.NET providers.
		/// </summary>
		/// <returns>The session-state collection.</returns>
		public abstract HttpSessionStateBase Session {
			get;
		}
		/// <summary>
		/// Gets the timestamp of the current HTTP request.
		/// </summary>
		/// <returns>The timestamp of the current HTTP request.</returns>
		public abstract DateTime Timestamp {
			get;
		}
		/// <summary>
		/// Gets the HTTP referer string.
		/// </summary>
		/// <returns>The referring URL, or null if the <see cref="P:Referrer" /> property is null or if its <see cref="P:Uri.Authority" /> is the same as the current request.</returns>
		public abstract Uri UrlReferrer {
			get;
		}
		/// <summary>
		/// Gets security information about the current HTTP request.
		/// </summary>
		/// <returns>Security information for the current HTTP request.</returns>
		public abstract IPrincipal User {
			get;
		}
		/// <summary>
		/// Gets the user agent string of the client browser.
		/// </summary>
		/// <returns>The user agent string.</returns>
		public abstract string UserAgent {
			get;
		}
		/// <summary>
		/// Gets the IP address of the remote client.
		/// </summary>
		/// <returns>The IP host address of the remote client.</returns>
		public abstract string UserHostAddress {
			get;
		}
		/// <summary>
		/// Gets the DNS name of the remote client.
		/// </summary>
		/// <returns>The DNS name of the remote client.</returns>
		public abstract string UserHostName {
			get;
		}
		/// <summary>
		/// Gets a sorted string array of client language preferences.
		/// </summary>
		/// <returns>A sorted string array of client language preference values.</returns>
		public abstract string[] UserLanguages {
			get;
		}
	}

	/// <summary>
	/// Provides a request specific interface for casting the context to the correct implementation.
	/// </summary>
	/// <typeparam name="T">The type of the implementing context object.</typeparam>
	public abstract class IWebSyncContext<T> : WebSyncContextBase where T : class {
		/// <summary>
		/// Gets or sets the strongly typed request specific context object.
		/// </summary>
		/// <value>The strongly typed request specific context object.</value>
		public abstract T Context { get; set; }

		/// <summary>
		/// Gets the original context of type <see cref="Object" />.
		/// </summary>
		public override Object OriginalContext {
			// The base type exposes the typed context as an Object so callers need not know the
			// framework type.
			get { return this.Context; }
		}
	}

	/// <summary>
	/// Provides a specific <see cref="IWebSyncContext{T}" /> for the framework and request.
	/// </summary>
	/// <seealso cref="IWebSyncContext{T}" />
	public class WebSyncHttpContext : IWebSyncContext<HttpContextBase> {

		/// <summary>
		/// Gets or sets the strongly typed request specific context object.
		/// </summary>
		/// <value>
		/// The strongly typed request specific context object.
		/// </value>
		public override HttpContextBase Context { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="WebSyncHttpContext" /> class.
		/// </summary>
		/// <param name="context">The user context.</param>
		public WebSyncHttpContext(HttpContextBase context) {
			this.Context = context;
		}
		/// <summary>
		/// Gets the anonymous identifier for the request.
		/// </summary>
		/// <returns>
		/// The anonymous ID if available, otherwise null.
		/// </returns>
		public override String AnonymousID {
			get {
				// Every member reads from Context at call time, so a context swapped through the
				// setter takes effect at once.
				return Context.Request.AnonymousID;
			}
		}

		/// <summary>
		/// Gets the virtual root path of the current application.
		/// </summary>
		/// <returns>
		/// A virtual path.
		/// </returns>
		public override String ApplicationPath {
			get {
				return Context.Request.ApplicationPath;
			}
		}

		/// <summary>
		/// Gets the cache for the current HTTP request.
		/// </summary>
		/// <returns>
		/// The cache for the application.
		/// </returns>
		public override System.Web.Caching.Cache Cache {
			get {
				return Context.Cache;
			}
		}

		/// <summary>
		/// Gets the security certificate for the client.
		/// </summary>
		/// <returns>
		/// An <see cref="HttpClientCertificate" /> instance that allows access to the client certificate provided by the client in a secure request, or an empty instance if there is no certificate.
		/// </returns>
		public override HttpClientCertificate ClientCertificate {
			get {
				return Context.Request.ClientCertificate;
			}
		}

		/// <summary>
		/// Gets a collection of cookies.
		/// </summary>
		/// <returns>
		/// A <see cref="HttpCookieCollection" /> object.
		/// </returns>
		public override HttpCookieCollection Cookies {
			get {
				return Context.Request.Cookies;
			}
		}

		/// <summary>
		/// Gets the virtual path of the current request.
		/// </summary>
		/// <returns>
		/// The URL virtual path.
		/// </returns>
		public override String FilePath {
			get {
				return Context.Request.FilePath;
			}
		}

		/// <summary>
		/// Gets the collection of HTTP headers.
		/// </summary>
		/// <returns>
		/// The collection of HTTP headers.
		/// </returns>
		public override NameValueCollection Headers {
			get {
				return Context.Request.Headers;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the request was authenticated.
		/// </summary>
		/// <returns>
		/// True if the request was authenticated; otherwise, false.
		/// </returns>
		public override Boolean IsAuthenticated {
			get {
				return Context.Request.IsAuthenticated;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the client is still connected to the server.
		/// </summary>
		/// <returns>
		/// True if the client is still connected to the server; otherwise, false.
		/// </returns>
		public override Boolean IsClientConnected {
			get {
				// This reads from the response, not the request.
				return Context.Response.IsClientConnected;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the current HTTP request is in debug mode.
		/// </summary>
		/// <returns>
		/// True if the request is in debug mode; otherwise, false.
		/// </returns>
		public override Boolean IsDebuggingEnabled {
			get {
				// This reads from the context itself, not the request.
				return Context.IsDebuggingEnabled;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the request is from a local connection.
		/// </summary>
		/// <returns>
		/// True if the request is from a local connection; otherwise, false.
		/// </returns>
		public override Boolean IsLocal {
			get {
				return Context.Request.IsLocal;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the HTTP connection uses secure sockets (HTTPS).
		/// </summary>
		/// <returns>
		/// True if the connection is a secure HTTPS connection; otherwise, false.
		/// </returns>
		public override Boolean IsSecureConnection {
			get {
				return Context.Request.IsSecureConnection;
			}
		}

		/// <summary>
		/// Gets a key-value collection that is used to store and share data between a module and a handler during an HTTP request.
		/// </summary>
		/// <returns>
		/// A key-value collection aware of the HTTP request.
		/// </returns>
		public override IDictionary Items {
			get {
				// Items, Profile, Session, Timestamp, User and Cache also come from the context,
				// not the request.
				return Context.Items;
			}
		}

		/// <summary>
		/// Gets the security identity of the current Microsoft Windows user account.
		/// </summary>
		/// <returns>
		/// A <see cref="WindowsIdentity" /> object that represents the current Windows user.
		/// </returns>
		public override WindowsIdentity LogonUserIdentity {
			get {
				return Context.Request.LogonUserIdentity;
			}
		}

		/// <summary>
		/// Gets the virtual path of the current request.
		/// </summary>
		/// <returns>
		/// The URL virtual path.
		/// </returns>
		public override String Path {
			get {
				return Context.Request.Path;
			}
		}

		/// <summary>
		/// Gets additional path information for a resource with a URL extension.
		/// </summary>
		/// <returns>
		/// The extra path information, as specified by the client.
		/// </returns>
		public override String PathInfo {
			get {
				return Context.Request.PathInfo;
			}
		}

		/// <summary>
		/// Gets the user profile for the current request.
		/// </summary>
		/// <returns>
		/// The user profile for the current request.
		/// </returns>
		public override ProfileBase Profile {
			get {
				return Context.Profile;
			}
		}

		/// <summary>
		/// Retrieves the query string for the current HTTP request.
		/// </summary>
		/// <returns>
		/// The query string for the current HTTP request.
		/// </returns>
		public override NameValueCollection QueryString {
			get {
				return Context.Request.QueryString;
			}
		}

		/// <summary>
		/// Gets the raw URL of the current request.
		/// </summary>
		/// <returns>
		/// The raw URL of the current request.
		/// </returns>
		public override String RawUrl {
			get {
				return Context.Request.RawUrl;
			}
		}

		/// <summary>
		/// Gets the raw URL of the current request.
		/// </summary>
		/// <returns>
		/// The raw URL of the current request.
		/// </returns>
		public override Uri RequestUri {
			get {
				// Despite the summary, this gives the parsed Url, not RawUrl.
				return Context.Request.Url;
			}
		}

		/// <summary>
		/// Gets a collection of Web server variables.
		/// </summary>
		/// <returns>
		/// A collection of <see cref="NameValueCollection" /> instances containing Web server variables.
		/// </returns>
		public override NameValueCollection ServerVariables {
			get {
				return Context.Request.ServerVariables;
			}
		}

		/// <summary>
		/// Gets the session-state collection provided by ASP.NET providers.
		/// </summary>
		/// <returns>
		/// The session-state collection.
		/// </returns>
		public override HttpSessionStateBase Session {
			get {
				// This is null when session state is off for the handler.
				return Context.Session;
			}
		}

		/// <summary>
		/// Gets the timestamp of the current HTTP request.
		/// </summary>
		/// <returns>
		/// The timestamp of the current HTTP request.
		/// </returns>
		public override DateTime Timestamp {
			get {
				return Context.Timestamp;
			}
		}

		/// <summary>
		/// Gets the HTTP referer string.
		/// </summary>
		/// <returns>
		/// The referring URL, or null if the <see cref="P:Referrer" /> property is null or if its <see cref="P:Uri.Authority" /> is the same as the current request.
		/// </returns>
		public override Uri UrlReferrer {
			get {
				return Context.Request.UrlReferrer;
			}
		}

		/// <summary>
		/// Gets security information about the current HTTP request.
		/// </summary>
		/// <returns>
		/// Security information for the current HTTP request.
		/// </returns>
		public override IPrincipal User {
			get {
				return Context.User;
			}
		}

		/// <summary>
		/// Gets the user agent string of the client browser.
		/// </summary>
		/// <returns>
		/// The user agent string.
		/// </returns>
		public override String UserAgent {
			get {
				return Context.Request.UserAgent;
			}
		}

		/// <summary>
		/// Gets the IP address of the remote client.
		/// </summary>
		/// <returns>
		/// The IP host address of the remote client.
		/// </returns>
		public override String UserHostAddress {
			get {
				return Context.Request.UserHostAddress;
			}
		}

		/// <summary>
		/// Gets the DNS name of the remote client.
		/// </summary>
		/// <returns>
		/// The DNS name of the remote client.
		/// </returns>
		public override String UserHostName {
			get {
				return Context.Request.UserHostName;
			}
		}

		/// <summary>
		/// Gets a sorted string array of client language preferences.
		/// </summary>
		/// <returns>
		/// A sorted string array of client language preference values.
		/// </returns>
		public override String[] UserLanguages {
			get {
				return Context.Request.UserLanguages;
			}
		}
	}

}
