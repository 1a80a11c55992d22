/*
 * Holds a key and a raw JSON value, plus a flag that hides the record from other clients, and
 * converts records to and from JSON objects. ToJson always writes "key", writes "value" only when
 * ValueJson is set, and writes "private" only when it is true. FromJson and FromJsonMultiple
 * reverse this through Deserialize, so omitted fields read back as null or false.
 */
using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// A key and a JSON value that a client binds to itself.
    /// </summary>
    [Serializable]
    public class Record
    {
        public string Key { get; private set; }
        public string ValueJson { get; set; }

        /// <summary>
        /// Gets or sets whether the record is hidden from other clients.
        /// </summary>
        public bool Private { get; set; }

        /// <summary>
        /// Factory for deserialization only; Key stays null until Deserialize sees a "key" field.
        /// </summary>
        private Record() { }

        public Record(string key) : this(key, null) { }

        public Record(string key, string valueJson)
        {
            Key = key;
            ValueJson = valueJson;
        }

        /// <summary>
        /// All three fields are copied, so the copy compares alike but can be changed independently
        /// of the original.
        /// </summary>
        public Record Duplicate()
        {
            return new Record(Key, ValueJson) { Private = Private };
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(Record record)
        {
            return Serializer.SerializeObject(record, (r, json) =>
            {
                json["key"] = Serializer.SerializeString(r.Key);
                // ValueJson is inserted as it is, without re-encoding, since it already holds
                // JSON. A null value is left out and reads back as null.
                if (r.ValueJson != null)
                    json["value"] = r.ValueJson;
                if (r.Private)
                    json["private"] = Serializer.SerializeBoolean(true);
            });
        }

        public static string ToJsonMultiple(Record[] records)
        {
            // Joined by hand into a JSON array; an empty array gives "[]".
            return "[" + string.Join(",", records.Select(ToJson)) + "]";
        }

        public static Record FromJson(string json)
        {
            return Serializer.DeserializeObject(json, () => new Record(), Deserialize);
        }

        public static Record[] FromJsonMultiple(string json)
        {
            var records = Serializer.DeserializeObjectArray(json, () => new Record(), Deserialize);
            // A null result is passed on as null rather than as an empty array.
            return records == null ? null : records.ToArray();
        }

        private static void Deserialize(Record record, string name, string valueJson)
        {
            // Unknown field names fall through the switch and are ignored.
            switch (name)
            {
                case "key":
                    record.Key = Serializer.DeserializeString(valueJson);
                    break;
                case "value":
                    record.ValueJson = valueJson;
                    break;
                case "private":
                    // Compared with true, so anything other than a decoded true, including a null
                    // result if the call gives one, leaves Private false.
                    record.Private = Serializer.DeserializeBoolean(valueJson) == true;
                    break;
            }
        }
    }
}
