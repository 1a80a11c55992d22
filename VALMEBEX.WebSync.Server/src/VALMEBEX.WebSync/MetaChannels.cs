namespace VALMEBEX.WebSync
{
    /// <summary>
    /// The reserved Bayeux channels.
    /// </summary>
    public static class MetaChannels
    {
        public const string Handshake = "/meta/handshake";
        public const string Connect = "/meta/connect";
        public const string Disconnect = "/meta/disconnect";
        public const string Bind = "/meta/bind";
        public const string Unbind = "/meta/unbind";
        public const string Subscribe = "/meta/subscribe";
        public const string Unsubscribe = "/meta/unsubscribe";
        public const string Notify = "/meta/notify";

        /// <summary>
        /// The prefix of service channels, whose messages go to the server alone.
        /// </summary>
        public const string ServicePrefix = "/service";

        /// <summary>
        /// Gets whether a channel is a service channel.
        /// </summary>
        public static bool IsServiceChannel(string channel)
        {
            return channel != null && (channel == ServicePrefix || channel.StartsWith(ServicePrefix + "/"));
        }

        /// <summary>
        /// Gets the service channel for a channel.
        /// </summary>
        public static string ConvertChannelToServiced(string channel)
        {
            return IsServiceChannel(channel) ? channel : ServicePrefix + channel;
        }

        /// <summary>
        /// Gets the channel that a service channel serves.
        /// </summary>
        public static string ConvertChannelFromServiced(string channel)
        {
            return IsServiceChannel(channel) && channel != ServicePrefix ? channel.Substring(ServicePrefix.Length) : channel;
        }
    }
}
