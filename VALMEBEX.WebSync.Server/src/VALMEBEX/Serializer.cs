/*
 * Converts between .NET values and JSON text for types that write and read their own fields. To
 * write an object, a callback fills a map from property name to an already serialized JSON
 * fragment, and the map is joined into object text. To read an object, the text is parsed once by
 * Parse, and each property's name and compact value text go to a callback on a freshly created
 * instance. The scalar and array helpers come in serialize and deserialize pairs that build on
 * SerializeString and Parse. A null value is written as "null", and JSON null or unparseable text
 * reads back as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEBEX
{
    /// <summary>
    /// JSON helpers. Objects are written from a name to JSON fragment map, and read as a name and
    /// the raw JSON text of each value, so every type keeps its own field names.
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// Parses JSON text, leaving dates and numbers as they are written; null when the text is not JSON.
        /// </summary>
        public static JToken Parse(string json)
        {
            // Null or empty text returns null before any reader is built, so callers handle it the
            // same way as malformed JSON.
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                // DateParseHandling.None keeps "2020-01-01T00:00:00Z" as a string, and decimal
                // float parsing keeps 1.50 with its trailing zero. That is why ToJson writes back
                // exactly the text that was read, which the round-trip tests compare.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
                {
                    var token = JToken.ReadFrom(reader);
                    // Anything after the first complete value makes the result null, so text such
                    // as "1 2" is not taken as 1. The same null comes from this check or from the
                    // exception caught below.
                    return reader.Read() ? null : token;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the compact JSON text of a token.
        /// </summary>
        public static string ToJson(JToken token)
        {
            // Formatting.None leaves out all whitespace, so fragments can be compared and nested
            // as plain strings.
            return token == null ? null : token.ToString(Formatting.None);
        }

        /// <summary>
        /// The callback's fragments are inserted raw and must each be valid JSON already. A null
        /// fragment is written as null, and an empty map gives "{}".
        /// </summary>
        public static string SerializeObject<T>(T value, Action<T, Dictionary<string, string>> callback)
        {
            if (value == null)
                return "null";
            var jsonObject = new Dictionary<string, string>();
            callback(value, jsonObject);
            var builder = new StringBuilder("{");
            foreach (var pair in jsonObject)
            {
                // The builder starts as "{", so a length above 1 means one pair has already been
                // written and a comma must come first.
                if (builder.Length > 1)
                    builder.Append(',');
                // Keys pass through SerializeString, so quotes or control characters in a name are
                // escaped.
                builder.Append(SerializeString(pair.Key)).Append(':').Append(pair.Value ?? "null");
            }
            return builder.Append('}').ToString();
        }

        /// <summary>
        /// A null array gives "null", and each null element becomes "null" through SerializeObject.
        /// </summary>
        public static string SerializeObjectArray<T>(T[] values, Action<T, Dictionary<string, string>> callback)
        {
            if (values == null)
                return "null";
            return "[" + string.Join(",", values.Select(value => SerializeObject(value, callback))) + "]";
        }

        public static T DeserializeObject<T>(string json, Func<T> creator, Action<T, string, string> callback)
        {
            return ReadObject(Parse(json), creator, callback);
        }

        public static List<T> DeserializeObjectArray<T>(string json, Func<T> creator, Action<T, string, string> callback)
        {
            // Only a top-level array is accepted. For example, "{}" gives null here rather than a
            // one-element list.
            var array = Parse(json) as JArray;
            if (array == null)
                return null;
            return array.Select(item => ReadObject(item, creator, callback)).ToList();
        }

        /// <summary>
        /// A token that is not an object, such as null, a number or an array, gives default(T)
        /// without calling creator. In an array, such an element becomes a default entry in the
        /// list.
        /// </summary>
        private static T ReadObject<T>(JToken token, Func<T> creator, Action<T, string, string> callback)
        {
            var jsonObject = token as JObject;
            if (jsonObject == null)
                return default(T);
            var value = creator();
            foreach (var property in jsonObject.Properties())
                callback(value, property.Name, ToJson(property.Value));
            return value;
        }

        public static string SerializeString(string value)
        {
            // JsonConvert.ToString adds the surrounding quotes and escapes the content.
            return value == null ? "null" : JsonConvert.ToString(value);
        }

        public static string DeserializeString(string valueJson)
        {
            var token = Parse(valueJson);
            // A JSON null and text that cannot be parsed both give null.
            return token == null || token.Type == JTokenType.Null ? null : (string)token;
        }

        public static string SerializeStringArray(string[] values)
        {
            return values == null ? "null" : "[" + string.Join(",", values.Select(SerializeString)) + "]";
        }

        public static string[] DeserializeStringArray(string valueJson)
        {
            var array = Parse(valueJson) as JArray;
            // JSON null elements stay as null entries, so the length of the array is kept.
            return array == null ? null : array.Select(item => item.Type == JTokenType.Null ? null : (string)item).ToArray();
        }

        public static string SerializeGuid(Guid? value)
        {
            // Guid.ToString() writes the 36-character hyphenated form.
            return value == null ? "null" : SerializeString(value.Value.ToString());
        }

        public static Guid? DeserializeGuid(string valueJson)
        {
            Guid guid;
            // TryParse turns null, non-string or malformed input into null instead of an
            // exception.
            return Guid.TryParse(DeserializeString(valueJson), out guid) ? guid : (Guid?)null;
        }

        public static string SerializeGuidArray(Guid[] values)
        {
            return values == null ? "null" : "[" + string.Join(",", values.Select(value => SerializeGuid(value))) + "]";
        }

        public static Guid[] DeserializeGuidArray(string valueJson)
        {
            var array = Parse(valueJson) as JArray;
            // Each element is written back to text and read through DeserializeGuid, so elements
            // follow the same parsing rules as single values.
            return array == null ? null : array.Select(item => DeserializeGuid(ToJson(item)).Value).ToArray();
        }

        public static string SerializeInteger(int? value)
        {
            // The invariant culture keeps the number free of culture-specific signs or digits.
            return value == null ? "null" : value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int? DeserializeInteger(string valueJson)
        {
            var token = Parse(valueJson);
            return token == null || token.Type == JTokenType.Null ? null : (int?)token;
        }

        public static string SerializeBoolean(bool? value)
        {
            return value == null ? "null" : (value.Value ? "true" : "false");
        }

        public static bool? DeserializeBoolean(string valueJson)
        {
            var token = Parse(valueJson);
            return token == null || token.Type == JTokenType.Null ? null : (bool?)token;
        }
    }
}
