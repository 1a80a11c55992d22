using System;
using System.Configuration;
using VALMEBEX.WebSync.Server.Utilities;

namespace VALMEBEX.Server.Configuration
{
    /// <summary>
    /// The settings of the &lt;server&gt; element that every product shares.
    /// </summary>
    public class BaseServerConfig : ConfigurationElement
    {
        private const string
            IS_SELF_HOSTED = "isSelfHosted",
            TARGETED_SCAN = "targetedScan";

        /// <summary>
        /// Gets or sets whether the server runs outside ASP.NET hosting, so it is not registered with it.
        /// </summary>
        [ConfigurationProperty(IS_SELF_HOSTED, DefaultValue = false, IsRequired = false)]
        public bool IsSelfHosted
        {
            get { return (bool)this[IS_SELF_HOSTED]; }
            set { this[IS_SELF_HOSTED] = value; }
        }

        /// <summary>
        /// Gets or sets which assemblies are searched for event methods: On, On_and_AutoOff or Off.
        /// </summary>
        [ConfigurationProperty(TARGETED_SCAN, DefaultValue = "On_and_AutoOff", IsRequired = false)]
        public string TargetedScan
        {
            get { return (string)this[TARGETED_SCAN]; }
            set { this[TARGETED_SCAN] = value; }
        }

        public TargetedScan GetTargetedScan()
        {
            WebSync.Server.Utilities.TargetedScan scan;
            return Enum.TryParse(TargetedScan, true, out scan) ? scan : WebSync.Server.Utilities.TargetedScan.Off;
        }
    }
}
