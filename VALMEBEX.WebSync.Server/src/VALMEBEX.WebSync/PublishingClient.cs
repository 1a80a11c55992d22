/*
 * Writes and reads the publisher of a delivered message as one JSON object. That object has a
 * "clientId" field and a "boundRecords" object that maps each key to the JSON of a Record. ToJson
 * and FromJson are the only conversions shown. NotifyingClient has the same shape but no JSON
 * helpers here.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Who published a delivered message, with its public bound records.
    /// </summary>
    [Serializable]
    public class PublishingClient
    {
        public Guid? ClientId { get; set; }
        public Dictionary<string, Record> BoundRecords { get; set; }

        internal static string ToJson(Guid? clientId, Dictionary<string, Record> boundRecords)
        {
            // The dictionary is passed as the object to serialize, and the callback writes both
            // fields. Each nested record goes through Record.ToJson, so hidden and null-valued
            // parts follow that method's rules.
            return Serializer.SerializeObject(boundRecords, (records, json) =>
            {
                json["clientId"] = Serializer.SerializeGuid(clientId);
                json["boundRecords"] = Serializer.SerializeObject(records, (r, recordsJson) =>
                {
                    foreach (var pair in r)
                        recordsJson[pair.Key] = Record.ToJson(pair.Value);
                });
            });
        }

        /// <summary>
        /// Fields other than "clientId" and "boundRecords" are ignored. Because the dictionary is
        /// created up front, boundRecords is never null afterwards, even when the JSON has no
        /// "boundRecords" field.
        /// </summary>
        internal static void FromJson(string json, out Guid? clientId, out Dictionary<string, Record> boundRecords)
        {
            Guid? id = null;
            var records = new Dictionary<string, Record>();
            // The same dictionary is handed to both the outer and the inner DeserializeObject
            // calls, so records land directly in it and the return values can be dropped.
            Serializer.DeserializeObject(json, () => records, (r, name, valueJson) =>
            {
                if (name == "clientId")
                    id = Serializer.DeserializeGuid(valueJson);
                else if (name == "boundRecords")
                    Serializer.DeserializeObject(valueJson, () => r, (all, key, recordJson) => all[key] = Record.FromJson(recordJson));
            });
            // Out parameters cannot be captured by lambdas, so the callbacks fill locals that are
            // copied out here.
            clientId = id;
            boundRecords = records;
        }
    }

    /// <summary>
    /// Who sent a delivered notification, with its public bound records.
    /// </summary>
    [Serializable]
    public class NotifyingClient
    {
        public Guid? ClientId { get; set; }
        public Dictionary<string, Record> BoundRecords { get; set; }
    }
}
