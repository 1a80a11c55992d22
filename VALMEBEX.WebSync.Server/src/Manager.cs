/*
 * Shared base for the server's managers: it scans loaded assemblies for methods, checks and
 * registers the ones carrying a given attribute, and answers configuration questions. CacheMethods
 * walks each assembly's types, narrowed by the configured targeted-scan level and the
 * MightContainWebSyncMethods heuristic, and hands every method to a callback. That callback
 * typically calls RegisterMethod, which validates the public static (object, args) signature and
 * passes each attribute to a type-specific callback that files the method. UnregisterMethod
 * reverses this through a callback that counts removals. The log, the cached handler check and the
 * scan helpers are all static.
 */
using System;
using System.Reflection;
using VALMEBEX.WebSync.Server.Configuration;
using VALMEBEX.WebSync.Server.Utilities;
using log4net;

namespace VALMEBEX.WebSync.Server
{
  public abstract class Manager
  {
    protected static readonly ILog Log = log4net.LogManager.GetLogger(typeof(Manager));
    /// <summary>
    /// Null until RequestHandlerExists first runs; afterwards it holds that first answer for the
    /// life of the process.
    /// </summary>
    private static bool? _RequestHandlerExists;

    /// <summary>
    /// Returns false only when the full name starts with a listed prefix or the product attribute
    /// starts with Microsoft or Windows; a missing attribute or any failure answers true, so
    /// nothing is skipped by mistake.
    /// </summary>
    internal static bool MightContainWebSyncMethods(Assembly assembly)
    {
      try
      {
        var excluded = new [] { "VALMEBEX.WebSync.Server", "VALMEBEX.WebSync.Core", "VALMEBEX.WebSync.Core.Json", "VALMEBEX.WebSync.Extensions.ExtensionAttribute", "log4net", "Dean.Edwards" };
        foreach (var part in excluded)
          if (assembly.FullName.StartsWith(part))
            return false;
        AssemblyProductAttribute product = null;
        try
        {
          var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
          if (attributes.Length == 0) return true; // can't detect attributes; don't recommend exclusion
          product = (AssemblyProductAttribute)attributes[0];
        }
        catch (Exception ex)
        {
          Log.Info(String.Format("Could not load attributes from assembly {0}.", assembly.FullName), ex);
          return true; // can't detect attributes; don't recommend exclusion
        }
        if (product.Product.StartsWith("Microsoft") || product.Product.StartsWith("Windows"))
          return false;
        return true;
      }
      catch (Exception) // not critical if this method fails
      {
        return true; // can't detect attributes; don't recommend exclusion
      }
    }

    internal delegate void CacheMethodsCallback(MethodInfo methodInfo);
    internal static void CacheMethods(Config config, string[] assemblyNames, CacheMethodsCallback callback)
    {
      var assemblies = AppDomain.CurrentDomain.GetAssemblies();

      var scanLevel = config.Server.GetTargetedScan();

      foreach (var assembly in assemblies)
      {
        Type[] types = null;

        // With targeted scan on, only the types named by WebSyncMethodContainerAttribute on the
        // assembly are scanned; an assembly without them contributes nothing.
        if (scanLevel == TargetedScan.On)
        {
          try
          {
            var containers = assembly.GetCustomAttributes(typeof(WebSyncMethodContainerAttribute), false);
            if (containers != null && containers.Length > 0)
            {
              types = new Type[containers.Length];
              for (int i = 0; i < containers.Length; i++)
                  types[i] = ((WebSyncMethodContainerAttribute)containers[i]).Type;
            }
          }
          catch (Exception ex)
          {
            Log.Info(String.Format("Could not load any types from assembly {0}.", assembly.FullName), ex);
          }
        }
        else
        {
          // In On_and_AutoOff mode an assembly is skipped when the heuristic rules it out, unless
          // its simple name appears in assemblyNames; other levels scan every type.
          if (scanLevel == TargetedScan.On_and_AutoOff
            && !MightContainWebSyncMethods(assembly) && Array.IndexOf(assemblyNames, assembly.GetName().Name) < 0)
              continue;

          try
          {
            types = assembly.GetTypes();
          }
          catch (ReflectionTypeLoadException rtlEx)
          {
            foreach (var cantLoad in rtlEx.LoaderExceptions)
              Log.Info(String.Format("Could not load type from assembly {0}.", assembly.FullName), cantLoad);
            // Types holds the types that did load, with nulls for those that failed, which is why
            // each type is null-checked below.
            types = rtlEx.Types;
          }
          catch (Exception ex)
          {
            Log.Info(String.Format("Could not load any types from assembly {0}.", assembly.FullName), ex);
          }
        }

        if (types != null)
        {
          foreach (var type in types)
          {
            if (type != null)
            {
              MethodInfo[] methodInfos = null;
              try
              {
                // Instance and static methods of any visibility, including inherited static ones,
                // are offered; RegisterMethod throws for those that carry the attribute but are
                // not public static.
                methodInfos = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                foreach (var methodInfo in methodInfos)
                  callback(methodInfo);
              }
              catch (SignatureException)
              {
                // A bad signature aborts the whole scan instead of being logged like other
                // reflection errors.
                throw; // bubble exception up
              }
              catch (Exception ex)
              {
                Log.Info(String.Format("Failed to get method info for the type {0}.", type.Name), ex);
              }
            }
          }
        }
      }
    }

    internal delegate void RegisterMethodCallback<T>(T attribute, MethodInfo methodInfo);
    /// <summary>
    /// Returns false when the method has no TAttribute or its parameters can't be read, and true
    /// once registered; a mismatching signature throws SignatureException. Each attribute triggers
    /// one callback, so a method marked twice is filed twice.
    /// </summary>
    internal static bool RegisterMethod<TAttribute, TArgs>(MethodInfo methodInfo, string methodTypeDisplay, bool inherit, RegisterMethodCallback<TAttribute> callback)
    {
      TAttribute[] attributes = null;
      try
      {
        attributes = methodInfo.GetCustomAttributes(typeof(TAttribute), inherit) as TAttribute[];
      }
      catch (Exception ex)
      {
        Log.Info(String.Format("Failed to get custom attributes while registering the method {0}.", methodInfo.Name), ex);
      }
      if (attributes != null && attributes.Length > 0)
      {
        ParameterInfo[] parameterInfos = null;
        try
        {
          parameterInfos = methodInfo.GetParameters();
        }
        catch (Exception ex)
        {
          Log.Info(String.Format("Failed to get parameter info for the method {0}.", methodInfo.Name), ex);
          return false;
        }
        // For example, public static void M(object sender, TArgs e) passes, while an instance
        // method, a private one or one taking only a TArgs throws.
        if (parameterInfos.Length != 2 || parameterInfos[0].ParameterType != typeof(object)
          || parameterInfos[1].ParameterType != typeof(TArgs) || !methodInfo.IsStatic || !methodInfo.IsPublic)
        {
          var error = string.Format("{0} methods must be `public static` and take two parameters: `object` and `{3}`. {1} in {2} does not match this signature.", methodTypeDisplay, methodInfo.Name, methodInfo.DeclaringType.FullName, typeof(TArgs).Name);
          Log.Error(error);
          throw new SignatureException(error);
        }
        foreach (var attribute in attributes)
          callback(attribute, methodInfo);
        return true;
      }
      return false;
    }

    internal delegate void UnregisterMethodCallback<T>(T attribute, MethodInfo methodInfo, ref int removed);
    /// <summary>
    /// Reads attributes including inherited ones, and reports true only when the callbacks removed
    /// at least one entry.
    /// </summary>
    internal static bool UnregisterMethod<TAttribute>(MethodInfo methodInfo, UnregisterMethodCallback<TAttribute> callback)
    {
      TAttribute[] attributes = null;
      try
      {
        attributes = methodInfo.GetCustomAttributes(typeof(TAttribute), true) as TAttribute[];
      }
      catch (Exception ex)
      {
        Log.Info(String.Format("Failed to get custom attributes while unregistering the method {0}.", methodInfo.Name), ex);
      }
      if (attributes != null && attributes.Length > 0)
      {
        var removed = 0;
        foreach (var attribute in attributes)
          callback(attribute, methodInfo, ref removed);
        return removed > 0;
      }
      return false;
    }

    /// <summary>
    /// Configures log4net from the &lt;log4net&gt; section of web.config, when there is one.
    /// </summary>
    internal static void InitializeLogging(Config config)
    {
      if (System.Configuration.ConfigurationManager.GetSection("log4net") != null)
        log4net.Config.XmlConfigurator.Configure();
    }

    /// <summary>
    /// Finds a type by its full name in the loaded assemblies; null when none has it.
    /// </summary>
    internal static Type LoadType(string typeName, out Assembly assembly)
    {
      // The first loaded assembly that defines the name wins; passing false makes GetType return
      // null instead of throwing when the name is absent.
      foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
      {
        var type = candidate.GetType(typeName, false);
        if (type != null)
        {
          assembly = candidate;
          return type;
        }
      }
      assembly = null;
      return null;
    }

    /// <summary>
    /// Only the first call's defaultToTrue matters; later calls return the stored result whatever
    /// they pass.
    /// </summary>
    public static bool RequestHandlerExists(bool defaultToTrue = false)
    {
      if (!_RequestHandlerExists.HasValue)
      {
        string path;
        _RequestHandlerExists = (
            Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.RequestHandler"
                , defaultToTrue
                , out path)
            || Config.TryGetHttpHandlerPath("VALMEBEX.WebSync.Server.SessionRequestHandler"
                , defaultToTrue
                , out path)
          );
      }
      return _RequestHandlerExists.Value;
    }
  }
}
