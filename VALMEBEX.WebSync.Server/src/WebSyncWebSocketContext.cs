/*
 * Adapts an ASP.NET WebSocket request context to the IWebSyncContext shape, so code written
 * against that abstraction can read request data from a WebSocket connection. The constructor
 * stores the wrapped context. Each property getter then reads the matching property of that stored
 * context at call time, with no caching, so values follow the live request. Session is the one
 * member that is not forwarded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
using System.Web.Caching;
using System.Web.Profile;
using System.Web;
using System.Web.WebSockets;

namespace VALMEBEX.WebSync.Server
{
  internal class WebSyncWebSocketContext : IWebSyncContext<AspNetWebSocketContext>
  {
    /// <summary>
    /// Holds the wrapped context. Its setter is public, so assigning a new value redirects every
    /// forwarding getter below, and a null value makes those getters throw NullReferenceException
    /// when read.
    /// </summary>
    public override AspNetWebSocketContext Context { get; set; }

    /// <summary>
    /// Stores the context without a null check, so a null argument only surfaces when a property is
    /// first read.
    /// </summary>
    public WebSyncWebSocketContext(AspNetWebSocketContext context)
    {
      Context = context;
    }

    public override String AnonymousID
    {
      get { return this.Context.AnonymousID; }
    }
    public override String ApplicationPath
    {
      get { return this.Context.ApplicationPath; }
    }
    public override System.Web.Caching.Cache Cache
    {
      get { return this.Context.Cache; }
    }
    public override HttpClientCertificate ClientCertificate
    {
      get { return this.Context.ClientCertificate; }
    }
    public override HttpCookieCollection Cookies
    {
      get { return this.Context.Cookies; }
    }
    public override String FilePath
    {
      get { return this.Context.FilePath; }
    }
    public override NameValueCollection Headers
    {
      get { return this.Context.Headers; }
    }
    public override Boolean IsAuthenticated
    {
      get { return this.Context.IsAuthenticated; }
    }
    /// <summary>
    /// Read from the wrapped context on each access, so repeated checks during long work see its
    /// current connection state rather than a value captured at construction.
    /// </summary>
    public override Boolean IsClientConnected
    {
      get { return this.Context.IsClientConnected; }
    }
    public override Boolean IsDebuggingEnabled
    {
      get { return this.Context.IsDebuggingEnabled; }
    }
    public override Boolean IsLocal
    {
      get { return this.Context.IsLocal; }
    }
    public override Boolean IsSecureConnection
    {
      get { return this.Context.IsSecureConnection; }
    }
    public override IDictionary Items
    {
      get { return this.Context.Items; }
    }
    public override WindowsIdentity LogonUserIdentity
    {
      get { return this.Context.LogonUserIdentity; }
    }
    public override String Path
    {
      get { return this.Context.Path; }
    }
    public override String PathInfo
    {
      get { return this.Context.PathInfo; }
    }
    public override ProfileBase Profile
    {
      get { return this.Context.Profile; }
    }
    public override NameValueCollection QueryString
    {
      get { return this.Context.QueryString; }
    }
    public override String RawUrl
    {
      get { return this.Context.RawUrl; }
    }
    public override Uri RequestUri
    {
      get { return this.Context.RequestUri; }
    }
    public override NameValueCollection ServerVariables
    {
      get { return this.Context.ServerVariables; }
    }
    /// <summary>
    /// Always returns null instead of forwarding, so callers reading Session through this wrapper
    /// must handle a missing session.
    /// </summary>
    public override HttpSessionStateBase Session
    {
      get { return null; }
    }
    public override DateTime Timestamp
    {
      get { return this.Context.Timestamp; }
    }
    public override Uri UrlReferrer
    {
      get { return this.Context.UrlReferrer; }
    }
    public override System.Security.Principal.IPrincipal User
    {
      get { return this.Context.User; }
    }
    public override String UserAgent
    {
      get { return this.Context.UserAgent; }
    }
    public override String UserHostAddress
    {
      get { return this.Context.UserHostAddress; }
    }
    public override String UserHostName
    {
      get { return this.Context.UserHostName; }
    }
    public override String[] UserLanguages
    {
      get { return this.Context.UserLanguages; }
    }
  }
}
