using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using VALMEBEX.WebSync.Core;
using VALMEBEX.WebSync.Server.Utilities;
using Dean.Edwards;

namespace VALMEBEX.WebSync.Server
{
  internal class ClientManager : Manager
  {
    #region Constructors

    internal ClientManager()
      : base()
    {
      // Every scanned method goes through this callback; those without the script modifier
      // attribute are not filed.
      Manager.CacheMethodsCallback callback = delegate(MethodInfo methodInfo)
      {
        RegisterScriptModifierMethod(methodInfo);
      };
      
      Manager.CacheMethods(callback);

      Copyright = "WebSync Enterprise, " + Copyright;
    }

    #endregion Constructors

    #region Script Modifier

    /// <summary>
    /// Maps a ScriptType value to the list of modifier entries registered under exactly that value;
    /// FireScriptModifier later merges every list whose key covers the requested type.
    /// </summary>
    private static Hashtable ScriptModifierMethodInfosMapping = new Hashtable();

    internal static bool RegisterScriptModifierMethod(MethodInfo methodInfo)
    {
      return Manager.RegisterMethod<WebSyncScriptModifierAttribute, WebSyncScriptModifierArgs>(methodInfo, "WebSync script modifier", RegisterScriptModifierMethodCallback);
    }

    private static void RegisterScriptModifierMethodCallback(WebSyncScriptModifierAttribute attribute, MethodInfo methodInfo)
    {
      var info = new WebSyncScriptModifierMethodInfo();
      info.ScriptType = attribute.ScriptType;
      info.Priority = attribute.Priority;
      info.MethodInvoker = DynamicCalls.GetMethodInvoker(methodInfo);
      info.MethodInfo = methodInfo;

      List<WebSyncScriptModifierMethodInfo> infos;
      // The first registration for a script type creates its list and stores it, so later
      // registrations append to that same list.
      if (ScriptModifierMethodInfosMapping[attribute.ScriptType] != null)
      {
        infos = ScriptModifierMethodInfosMapping[attribute.ScriptType] as List<WebSyncScriptModifierMethodInfo>;
      }
      else
      {
        infos = new List<WebSyncScriptModifierMethodInfo>();
        ScriptModifierMethodInfosMapping[attribute.ScriptType] = infos;
      }

      // A method already present by IsEquivalent is not added again, so a repeated scan does not
      // make it fire twice.
      if (!infos.Any((WebSyncScriptModifierMethodInfo x) => x.MethodInfo.IsEquivalent(info.MethodInfo)))
      {
        if (Log.IsDebugEnabled) 
          Log.DebugFormat("Found script modifier method, {0}", info.MethodInfo);
        infos.Add(info);
      }
    }

    internal static bool UnregisterScriptModifierMethod(MethodInfo methodInfo)
    {
      return UnregisterMethod<WebSyncScriptModifierAttribute>(methodInfo, UnregisterScriptModifierMethodCallback);
    }

    private static void UnregisterScriptModifierMethodCallback(WebSyncScriptModifierAttribute attribute, MethodInfo methodInfo, ref int removed)
    {
      if (ScriptModifierMethodInfosMapping[attribute.ScriptType] != null)
      {
        var infos = ScriptModifierMethodInfosMapping[attribute.ScriptType] as List<WebSyncScriptModifierMethodInfo>;
        // Removal needs the same MethodInfo reference plus matching script type and priority, so
        // only the entry made from this attribute goes; the count feeds UnregisterMethod's result.
        removed += infos.RemoveAll(info => info.MethodInfo == methodInfo && info.ScriptType == attribute.ScriptType && info.Priority == attribute.Priority);
      }
    }

    internal static void FireScriptModifier(ScriptType scriptType, HttpRequestBase request, ref string body, ref string header)
    {
      List<WebSyncScriptModifierMethodInfo> mis = null;

      // aggregate methods for multiple matching scripty types
      foreach (var scriptModifierMethodTypeInfo in ScriptModifierMethodInfosMapping.Keys)
      {
        // A key matches when it holds every flag of the requested type: a modifier registered for
        // Frame|Client runs for both Frame and Client requests, while one for Client alone never
        // runs for Frame.
        if (((ScriptType)scriptModifierMethodTypeInfo & scriptType) == scriptType)
        {
          if (mis == null)
            mis = new List<WebSyncScriptModifierMethodInfo>();
          mis.AddRange(ScriptModifierMethodInfosMapping[scriptModifierMethodTypeInfo] as List<WebSyncScriptModifierMethodInfo>);
        }
      }

      // With no matching modifiers, body and header come back untouched.
      if (mis == null || mis.Count == 0)
        return;

      // sort by priority
      mis.Sort(delegate(WebSyncScriptModifierMethodInfo x, WebSyncScriptModifierMethodInfo y)
      {
        return x.Priority.CompareTo(y.Priority);
      });

      // All modifiers share this one args object, so each sees the Body and Header left by the
      // ones before it.
      var args = new WebSyncScriptModifierArgs { Body = body, Header = header, HttpRequest = request };

      foreach (var mi in mis)
      {
        try
        {
          // Registered modifiers are public static with an (object, args) signature, hence the
          // null target and the null first argument.
          mi.MethodInvoker(null, new object[] { null, args });
        }
        catch (Exception ex)
        {
          // A failing modifier is logged and skipped; the others still run and changes it already
          // made to args stay.
          Log.Error(string.Format("Unknown error while firing {0} method for script modifier.", mi.MethodInfo.Name), ex);
        }
      }

      // A modifier that sets Body or Header to null gives callers an empty string instead.
      body = args.Body ?? string.Empty;
      header = args.Header ?? string.Empty;

    }
    #endregion Script Modifier

    internal void Deliver(HttpContextBase context)
    {
      context.Response.Clear();
      // Responses are marked publicly cacheable for a year, so browsers and proxies may serve a
      // given URL again without reaching this code.
      context.Response.Cache.SetExpires(DateTime.Now.AddYears(1));
      context.Response.Cache.SetCacheability(HttpCacheability.Public);
      // A truthy frame parameter selects the HTML frame; any other request gets the JavaScript
      // client.
      if (IsFrame(context.Request))
      {
        context.Response.ContentType = "text/html";
        context.Response.Write(GetFrame(context.Request));
      }
      else
      {
        context.Response.ContentType = "text/javascript";
        context.Response.Write(GetClient(context.Request));
      }
    }

    internal static bool IsFrame(HttpRequestBase request)
    {
      return TestBooleanQueryParameter(request, "frame");
    }

    internal static bool IsDebug(HttpRequestBase request)
    {
      return TestBooleanQueryParameter(request, "debug");
    }

    private static string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
    private static string Copyright = "Copyright 2008+ Contoso Labs, Inc. All rights reserved.";
    /// <summary>
    /// Per-instance output cache keyed by URL: GetFrame uses the raw URL, GetClient the absolute
    /// URI; nothing here removes entries.
    /// </summary>
    private Hashtable cache = new Hashtable();

    internal static bool TestBooleanQueryParameter(HttpRequestBase request, string parameterName)
    {
      if (request == null || request.QueryString == null || string.IsNullOrEmpty(parameterName))
        return false;

      // True when the parameter is present and not "false" in any letter case: debug=1, debug=no
      // and an empty debug= all count as true, while debug=FALSE counts as false.
      return request.QueryString[parameterName] != null
        && !request.QueryString[parameterName].Equals("false", StringComparison.InvariantCultureIgnoreCase);
    }

    internal string GetFrame(HttpRequestBase request)
    {
      // An empty cached string counts as a miss and the frame is rebuilt.
      var cachedFrame = (cache[request.RawUrl] as string);
      if (!string.IsNullOrEmpty(cachedFrame))
        return cachedFrame;

      string body;
      string header;

      BuildFrame(request, Version, null, null, out body, out header);
      FireScriptModifier(ScriptType.Frame, request, ref body, ref header);
      // The banner is added after the modifiers run, so they never see or change it.
      cachedFrame = "<!-- " + Copyright + " -->\n\n"
        + header + "\n\n"
        + body;
      cache[request.RawUrl] = cachedFrame;
      return cachedFrame;
    }

    internal static void BuildFrame(HttpRequestBase request, string version, Assembly assembly, string baseResourcePath
      , out string body, out string header)
    {
      // An explicit cs parameter is used as given; only when it is absent is the handler path
      // looked up and query values copied.
      var clientScript = request.QueryString["cs"];

      if (string.IsNullOrEmpty(clientScript))
      {
        // Falls back to the session-enabled handler's path, then to the relative "client.ashx".
        if (!Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.ClientHandler", false, out clientScript)
          && !Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.SessionClientHandler", false, out clientScript))
          clientScript = "client.ashx";

        // keep only certain keys
        foreach (var key in request.QueryString.AllKeys)
        {
          // Only debug and v are carried over, so the frame loads the client with the same debug
          // mode and version marker as its own URL.
          if (key == "debug" || key == "v")
            clientScript = AddToQuery(clientScript, key, request.QueryString[key]);
        }
      }

      // The script URL is attribute-encoded because it is substituted into the frame template's
      // placeholder.
      body = GetEmbeddedResource(assembly, baseResourcePath, "fm.network.frame.htm").Replace("!{JSClientSource}", HttpUtility.HtmlAttributeEncode(clientScript));
      header = "<!-- WebSync Client Frame, Version " + version + " -->";
    }

    internal string GetClient(HttpRequestBase request)
    {
      // The debug flag is part of the URL, so packed and unpacked variants land in separate cache
      // entries.
      var debug = IsDebug(request);

      var cachedClient = (cache[request.Url.AbsoluteUri] as string);
      if (!string.IsNullOrEmpty(cachedClient))
        return cachedClient;

      string body;
      string header;

      BuildClient(request, Version, null, null, out body, out header);
      FireScriptModifier(ScriptType.Client, request, ref body, ref header);

      // Packing happens after the modifiers, so they work on readable source; debug requests get
      // the source unpacked.
      if (!debug)
      {
        var finalScript = new ECMAScriptPacker(ECMAScriptPacker.PackerEncoding.Normal, true, true);
        body = finalScript.Pack(body);
      }

      // The banner stays outside the packed body, so it remains readable.
      cachedClient = "/* " + Copyright + " */\n\n" + header + "\n\n" + body;
      cache[request.Url.AbsoluteUri] = cachedClient;
      return cachedClient;
    }

    internal static void BuildClient(HttpRequestBase request, string version, Assembly assembly, string baseResourcePath, out string body, out string header)
    {
      var debug = IsDebug(request);

      string requestScriptPath;
      // Same fallback order as the client path: plain handler, session handler, then a relative
      // default.
      if(!Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.RequestHandler", false, out requestScriptPath) 
        && !Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.SessionRequestHandler", false, out requestScriptPath))
          requestScriptPath = "request.ashx";

      string clientScriptPath;
      if(!Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.ClientHandler", false, out clientScriptPath) 
        && !Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.SessionClientHandler", false, out clientScriptPath))
          clientScriptPath = "client.ashx";

      // Relative handler paths are made absolute under the application path: ApplicationPath
      // "/app" or "/app/" gives "/app/request.ashx", and the site root gives "/request.ashx".
      if (!requestScriptPath.StartsWith("/"))
        requestScriptPath = request.ApplicationPath.TrimEnd('/') + "/" + requestScriptPath;

      if (!clientScriptPath.StartsWith("/"))
        clientScriptPath = request.ApplicationPath.TrimEnd('/') + "/" + clientScriptPath;

      var fmWebSyncHost = Config.Current.Server.Host;
      var fmWebSyncStreamHost = Config.Current.Server.StreamHost;
      // Without a configured host the client uses the host and port this script was requested
      // from, and the stream host defaults to that same host.
      if (string.IsNullOrEmpty(fmWebSyncHost))
        fmWebSyncHost = request.Url.Authority;
      if (string.IsNullOrEmpty(fmWebSyncStreamHost))
        fmWebSyncStreamHost = fmWebSyncHost;

      // Declares the client settings as JavaScript globals ahead of the bundled scripts; hosts and
      // the script URL are JavaScript-string-encoded, and the booleans are lowercased so "True"
      // becomes the literal true.
      var builder = new StringBuilder(
        "var fmWebSyncHost = '" + HttpUtility.JavaScriptStringEncode(fmWebSyncHost)
        + "', fmWebSyncStreamHost = '" + HttpUtility.JavaScriptStringEncode(fmWebSyncStreamHost)
        + "', fmWebSyncClientPath = '" + clientScriptPath
        + "', fmWebSyncRequestPath = '" + requestScriptPath
        + "', fmWebSyncClientScriptUrl = '" + HttpUtility.JavaScriptStringEncode(request.Url.ToString())
        + "', fmWebSyncVersion = '" + version
        + "', fmWebSyncVersionSpecified = " + request.QueryString.AllKeys.Contains("v").ToString().ToLowerInvariant()
        + ", fmWebSyncDebug = " + debug.ToString().ToLowerInvariant()
        + ";" + Environment.NewLine);

      // Appended into one script body in exactly this order.
      var resources = new[] 
        { 
            "fm.utilities.utilities.js"
          , "fm.utilities.json.js"
          , "fm.network.jsonp.js"
          , "fm.network.xhr.js"
          , "fm.network.postmessage.js"
          , "fm.network.request.js"
          , "fm.websync.object.js"
          , "fm.websync.args.js"
          , "fm.websync.config.js"
          , "fm.websync.client.js"
          , "fm.websync.extensions.meta.js"
          , "fm.websync.extensions.publishingClient.js"
        };

      foreach (var res in resources)
      {
        builder.Append(GetEmbeddedResource(assembly, baseResourcePath, res) + Environment.NewLine);
      }

      body = builder.ToString();
      header = "/* WebSync Client, Version " + version + " */";
    }

    internal static string AddToQuery(string url, string key)
    {
      return BaseClient.AddQueryToUrl(url, key);
    }

    internal static string AddToQuery(string url, string key, string value)
    {
      return BaseClient.AddQueryToUrl(url, key, value);
    }

    internal static string AppendScheme(string url, string scheme)
    {
      if (url.StartsWith("http://") || url.StartsWith("https://"))
        return url;
      return scheme + "://" + url;
    }

    internal static string GetEmbeddedResource(Assembly assembly, string basePath, string relativeFileName)
    {
      // Defaults to this assembly and its JavaScript namespace; the resource name is base + "." +
      // file, e.g. VALMEBEX.WebSync.Server.JavaScript.fm.websync.client.js.
      if (assembly == null)
        assembly = Assembly.GetExecutingAssembly();
      if (string.IsNullOrEmpty(basePath))
        basePath = "VALMEBEX.WebSync.Server.JavaScript";

      var internalFilePath = basePath + "." + relativeFileName;
      var output = EmbeddedResource.GetString(assembly, internalFilePath);

      // A missing or empty resource yields null rather than an empty string.
      if (string.IsNullOrEmpty(output))
        return null;

      return output;
    }
  }
}
