using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Base of the objects that carry Bayeux extensions ("ext").
    /// </summary>
    [Serializable]
    public abstract class Extensible
    {
        public Extensions Extensions { get; set; }

        /// <summary>
        /// Gets the raw JSON value of an extension, or null.
        /// </summary>
        public string GetExtensionValueJson(string name)
        {
            string valueJson;
            return Extensions != null && Extensions.Values.TryGetValue(name, out valueJson) ? valueJson : null;
        }

        /// <summary>
        /// Sets the raw JSON value of an extension; null removes it.
        /// </summary>
        public void SetExtensionValueJson(string name, string valueJson)
        {
            if (Extensions == null)
                Extensions = new Extensions();
            if (valueJson == null)
                Extensions.Values.Remove(name);
            else
                Extensions.Values[name] = valueJson;
        }

        /// <summary>
        /// A channel is valid when it starts with a slash.
        /// </summary>
        public static bool ValidateChannel(string channel, out string error)
        {
            error = string.IsNullOrEmpty(channel) || !channel.StartsWith("/") ? "A channel must start with a forward slash (/)." : null;
            return error == null;
        }

        /// <summary>
        /// A record is valid when it has a key.
        /// </summary>
        public static bool ValidateRecord(Record record, out string error)
        {
            error = record == null || string.IsNullOrEmpty(record.Key) ? "A record must have a key." : null;
            return error == null;
        }

        internal static string CheckChannel(string channel)
        {
            string error;
            if (!ValidateChannel(channel, out error))
                throw new ArgumentException(error);
            return channel;
        }

        internal static Record CheckRecord(Record record)
        {
            string error;
            if (!ValidateRecord(record, out error))
                throw new ArgumentException(error);
            return record;
        }
    }
}
