using System;
using System.Configuration;
using System.Web.Configuration;
using VALMEBEX.Server.Configuration;

namespace VALMEBEX.Server
{
    /// <summary>
    /// The configuration section of a product, read from web.config:
    /// <c>&lt;websync&gt;&lt;server providerType="..."&gt;&lt;providerSettings&gt;&lt;add name="" value=""/&gt;&lt;/providerSettings&gt;&lt;/server&gt;&lt;/websync&gt;</c>.
    /// </summary>
    public abstract class BaseConfig<TConfig, TServerConfig> : ConfigurationSection
        where TConfig : BaseConfig<TConfig, TServerConfig>, new()
        where TServerConfig : BaseServerConfig
    {
        /// <summary>
        /// The name of the section in web.config.
        /// </summary>
        public const string SectionName = "websync";

        private const string SERVER = "server";

        private static TConfig _Current;

        /// <summary>
        /// Gets the configured section; without one, a section holding the defaults.
        /// </summary>
        public static TConfig Current
        {
            get { return _Current ?? (_Current = ConfigurationManager.GetSection(SectionName) as TConfig ?? new TConfig()); }
        }

        [ConfigurationProperty(SERVER, IsRequired = false)]
        public TServerConfig Server
        {
            get { return (TServerConfig)this[SERVER]; }
        }

        /// <summary>
        /// Finds the path under which a handler type is registered in &lt;system.web&gt;&lt;httpHandlers&gt;.
        /// </summary>
        /// <param name="handlerTypeName">The full name of the handler type.</param>
        /// <param name="defaultToTrue">The answer when the configuration cannot be read.</param>
        /// <param name="path">The registered path, or null.</param>
        public static bool TryGetHttpHandlerPath(string handlerTypeName, bool defaultToTrue, out string path)
        {
            path = null;
            HttpHandlersSection handlers;
            try
            {
                handlers = (HttpHandlersSection)WebConfigurationManager.GetSection("system.web/httpHandlers");
            }
            catch (Exception)
            {
                return defaultToTrue;
            }
            if (handlers == null)
                return defaultToTrue;
            foreach (HttpHandlerAction handler in handlers.Handlers)
            {
                if (handler.Type.Split(',')[0].Trim() == handlerTypeName)
                {
                    path = handler.Path;
                    return true;
                }
            }
            return false;
        }
    }
}
