/*
 * Declares a configuration element whose attributes are read and written through the base indexer,
 * keyed by the string constants below, so each attribute name is spelled once. Each integer
 * attribute has a default and an IntegerValidator range that the configuration system enforces
 * when values are loaded or assigned. ProviderSettings is a nested collection with no setter, so
 * callers change its contents rather than replace it.
 */
using System.Configuration;

namespace VALMEBEX.WebSync.Server.Configuration
{
    public class ServerConfig : VALMEBEX.Server.Configuration.BaseServerConfig
    {
        /// <summary>
        /// These strings are the attribute names as they appear in the configuration file; renaming
        /// one renames the attribute that must be written there.
        /// </summary>
        private const string 
            ALLOW_PUBLISHERS = "allowPublishers",
            DISTRIBUTE_INTERVAL = "distributeInterval",
            HEARTBEAT_INTERVAL = "heartbeatInterval",
            LATENCY_BUFFER = "latencyBuffer",
            PROVIDER_TYPE = "providerType",
            PROVIDER_SETTINGS = "providerSettings",
            RECONNECT_INTERVAL = "reconnectInterval",
            THREADS_PER_CPU = "threadsPerCPU",
            TIMEOUT = "timeout";

        /// <summary>
        /// The default is a type name held as a plain string, and ToString on the getter returns it
        /// as stored.
        /// </summary>
        [ConfigurationProperty(PROVIDER_TYPE, DefaultValue = "VALMEBEX.WebSync.Server.InProcProvider", IsRequired = false)]
        public string ProviderType
        {
            get { return this[PROVIDER_TYPE].ToString(); }
            set { this[PROVIDER_TYPE] = value; }
        }

        /// <summary>
        /// No setter is exposed; the configuration system creates the collection and the cast
        /// assumes the stored object is a SettingsCollection.
        /// </summary>
        [ConfigurationProperty(PROVIDER_SETTINGS, IsDefaultCollection = false)]
        public VALMEBEX.Server.Configuration.SettingsCollection ProviderSettings
        {
            get { return (VALMEBEX.Server.Configuration.SettingsCollection)this[PROVIDER_SETTINGS]; }
        }

        /// <summary>
        /// Omitting the attribute gives 25000, and any value below 5000 fails validation.
        /// </summary>
        [ConfigurationProperty(TIMEOUT, DefaultValue = 25000, IsRequired = false)]
        [IntegerValidator(MinValue = 5000)]
        public int Timeout
        {
            get { return (int)this[TIMEOUT]; }
            set { this[TIMEOUT] = value; }
        }

        /// <summary>
        /// Defaults to 10000 with a floor of 1000.
        /// </summary>
        [ConfigurationProperty(LATENCY_BUFFER, DefaultValue = 10000, IsRequired = false)]
        [IntegerValidator(MinValue = 1000)]
        public int LatencyBuffer
        {
            get { return (int)this[LATENCY_BUFFER]; }
            set { this[LATENCY_BUFFER] = value; }
        }

        /// <summary>
        /// The range is 0 to 5000 inclusive, and the default sits at its lower bound.
        /// </summary>
        [IntegerValidator(MinValue = 0, MaxValue = 5000)]
        [ConfigurationProperty(RECONNECT_INTERVAL, DefaultValue = 0, IsRequired = false)]
        public int ReconnectInterval
        {
            get { return (int)this[RECONNECT_INTERVAL]; }
            set { this[RECONNECT_INTERVAL] = value; }
        }

        /// <summary>
        /// Must be at least 1, so a zero or negative value is rejected rather than read.
        /// </summary>
        [ConfigurationProperty(DISTRIBUTE_INTERVAL, DefaultValue = 10, IsRequired = false)]
        [IntegerValidator(MinValue = 1)]
        public int DistributeInterval
        {
            get { return (int)this[DISTRIBUTE_INTERVAL]; }
            set { this[DISTRIBUTE_INTERVAL] = value; }
        }

        /// <summary>
        /// The default of 30000 is also the maximum, so an explicit value can only keep or lower
        /// it, down to 5000.
        /// </summary>
        [ConfigurationProperty(HEARTBEAT_INTERVAL, DefaultValue = 30000, IsRequired = false)]
        [IntegerValidator(MinValue = 5000, MaxValue = 30000)]
        public int HeartbeatInterval
        {
            get { return (int)this[HEARTBEAT_INTERVAL]; }
            set { this[HEARTBEAT_INTERVAL] = value; }
        }
        
        /// <summary>
        /// At least 1 is required.
        /// </summary>
        [IntegerValidator(MinValue = 1)]
        [ConfigurationProperty(THREADS_PER_CPU, DefaultValue = 1, IsRequired = false)]
        public int ThreadsPerCPU
        {
            get { return (int)this[THREADS_PER_CPU]; }
            set { this[THREADS_PER_CPU] = value; }
        }

        /// <summary>
        /// Defaults to false when the attribute is absent.
        /// </summary>
        [ConfigurationProperty(ALLOW_PUBLISHERS, DefaultValue = false, IsRequired = false)]
        public bool AllowPublishers
        {
            get { return (bool)this[ALLOW_PUBLISHERS]; }
            set { this[ALLOW_PUBLISHERS] = value; }
        }
    }
}
