using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Bayeux advice: how and when the client should reconnect.
    /// </summary>
    [Serializable]
    public class Advice
    {
        public Reconnect? Reconnect { get; set; }
        public int? Interval { get; set; }

        internal static string ToJson(Advice advice)
        {
            return Serializer.SerializeObject(advice, (a, json) =>
            {
                if (a.Reconnect != null)
                    json["reconnect"] = Serializer.SerializeString(a.Reconnect.Value.ToString().ToLowerInvariant());
                if (a.Interval != null)
                    json["interval"] = Serializer.SerializeInteger(a.Interval);
            });
        }

        internal static Advice FromJson(string json)
        {
            return Serializer.DeserializeObject(json, () => new Advice(), (a, name, valueJson) =>
            {
                WebSync.Reconnect reconnect;
                if (name == "reconnect" && Enum.TryParse(Serializer.DeserializeString(valueJson), true, out reconnect))
                    a.Reconnect = reconnect;
                else if (name == "interval")
                    a.Interval = Serializer.DeserializeInteger(valueJson);
            });
        }
    }

    /// <summary>
    /// Bayeux "ext": extension names and their raw JSON values.
    /// </summary>
    [Serializable]
    public class Extensions
    {
        internal Dictionary<string, string> Values = new Dictionary<string, string>();

        internal static string ToJson(Extensions extensions)
        {
            return Serializer.SerializeObject(extensions, (e, json) =>
            {
                foreach (var pair in e.Values)
                    json[pair.Key] = pair.Value;
            });
        }

        internal static Extensions FromJson(string json)
        {
            return Serializer.DeserializeObject(json, () => new Extensions(), (e, name, valueJson) => e.Values[name] = valueJson);
        }
    }
}
