/*
 * Converts ClientReference and the cached server objects (CachedClient, CachedSubscription,
 * CachedBinding) to and from JSON by handing per-type callbacks to the general
 * VALMEBEX.Serializer. Each write callback fills a name-to-JSON dictionary for one object; for
 * reading, a factory makes an empty object and the read callback receives a property name with its
 * JSON and sets the matching field. ClientReference uses full property names, while the cached
 * objects use short keys and share the domain key field "dk" through SerializeCachedItemCallback
 * and DeserializeCachedItemCallback. Bindings and subscriptions of a cached client are stored as
 * arrays of records and of subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX;

namespace VALMEBEX.WebSync.Server
{
    internal class Serializer
    {
        public static string SerializeClientReference(ClientReference clientReference)
        {
            return VALMEBEX.Serializer.SerializeObject<ClientReference>(clientReference,
                SerializeClientReferenceCallback);
        }

        /// <summary>
        /// Fills a plain ClientReference made by CreateClientReference, never a subclass.
        /// </summary>
        public static ClientReference DeserializeClientReference(string clientReferenceJson)
        {
            return VALMEBEX.Serializer.DeserializeObject<ClientReference>(clientReferenceJson,
                CreateClientReference, DeserializeClientReferenceCallback);
        }

        public static string SerializeClientReferenceArray(ClientReference[] clientReferences)
        {
            return VALMEBEX.Serializer.SerializeObjectArray<ClientReference>(clientReferences,
                SerializeClientReferenceCallback);
        }

        /// <summary>
        /// A null list from the array deserializer maps to null rather than an empty array, so
        /// callers must check for null.
        /// </summary>
        public static ClientReference[] DeserializeClientReferenceArray(string clientReferencesJson)
        {
            List<ClientReference> result = VALMEBEX.Serializer.
                DeserializeObjectArray<ClientReference>(clientReferencesJson,
                    CreateClientReference, DeserializeClientReferenceCallback);
            if (result == null)
                return null;
            return result.ToArray();
        }

        /// <summary>
        /// Bindings and subscriptions are written whenever they are non-null, even when empty,
        /// unlike the cached-object writers below, which skip empty collections.
        /// </summary>
        private static void SerializeClientReferenceCallback(ClientReference clientReference,
            Dictionary<string, string> jsonObject)
        {
            jsonObject["clientId"] = VALMEBEX.Serializer.SerializeGuid(clientReference.ClientId);
            jsonObject["domainKey"] = VALMEBEX.Serializer.SerializeGuid(clientReference.DomainKey);
            jsonObject["sessionId"] = VALMEBEX.Serializer.SerializeGuid(clientReference.SessionId);
            if (clientReference.Bindings != null)
                jsonObject["bindings"] = Bindings.ToJson(clientReference.Bindings);
            if (clientReference.Subscriptions != null)
                jsonObject["subscriptions"] = Subscriptions.ToJson(clientReference.Subscriptions);
        }

        /// <summary>
        /// Unknown names are ignored. DeserializeGuid's result is read with .Value, so a GUID field
        /// whose JSON yields no value makes the whole read throw.
        /// </summary>
        private static void DeserializeClientReferenceCallback(ClientReference clientReference,
            string name, string valueJson)
        {
            switch (name)
            {
                case "clientId":
                    clientReference.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
                    break;
                case "domainKey":
                    clientReference.DomainKey = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
                    break;
                case "sessionId":
                    clientReference.SessionId = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
                    break;
                case "bindings":
                    clientReference.Bindings = Bindings.FromJson(valueJson);
                    break;
                case "subscriptions":
                    clientReference.Subscriptions = Subscriptions.FromJson(valueJson);
                    break;
            }
        }

        /// <summary>
        /// Starts from empty GUIDs and null collections, so any property missing from the JSON
        /// stays at that value.
        /// </summary>
        private static ClientReference CreateClientReference()
        {
            return new ClientReference(Guid.Empty, Guid.Empty, Guid.Empty,
                null, null);
        }

        /// <summary>
        /// Used for the cached-client key "b"; the ClientReference writer goes through
        /// Bindings.ToJson instead.
        /// </summary>
        public static string SerializeBindings(Bindings bindings)
        {
            return Record.ToJsonMultiple(bindings.GetRecords());
        }

        public static Bindings DeserializeBindings(string bindingsJson)
        {
            return new Bindings(Record.FromJsonMultiple(bindingsJson));
        }

        public static string SerializeSubscriptions(Subscriptions subscriptions)
        {
            return Subscription.ToJsonMultiple(subscriptions.GetSubscriptions());
        }

        public static Subscriptions DeserializeSubscriptions(string subscriptionsJson)
        {
            return new Subscriptions(Subscription.FromJsonMultiple(subscriptionsJson));
        }

        /// <summary>
        /// Shared tail of each cached-object writer; every type-specific writer calls it last to
        /// add the domain key under "dk".
        /// </summary>
        private static void SerializeCachedItemCallback(CachedItem cachedItem,
            Dictionary<string, string> jsonObject)
        {
            jsonObject["dk"] = VALMEBEX.Serializer.SerializeGuid(cachedItem.DomainKey);
        }

        /// <summary>
        /// Fallback for the cached-object readers: "dk" is the only name it sets, and any other
        /// unknown name is ignored.
        /// </summary>
        private static void DeserializeCachedItemCallback(CachedItem cachedItem,
            string name, string valueJson)
        {
            switch (name)
            {
                case "dk":  // domainKey
                    cachedItem.DomainKey = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
                    break;
            }
        }

        public static string SerializeCachedClient(CachedClient cachedClient)
        {
            return VALMEBEX.Serializer.SerializeObject<CachedClient>(cachedClient,
                SerializeCachedClientCallback);
        }

        public static CachedClient DeserializeCachedClient(string cachedClientJson)
        {
            return VALMEBEX.Serializer.DeserializeObject<CachedClient>(cachedClientJson,
                CreateCachedClient, DeserializeCachedClientCallback);
        }

        public static string SerializeCachedClientArray(CachedClient[] cachedClients)
        {
            return VALMEBEX.Serializer.SerializeObjectArray<CachedClient>(cachedClients,
                SerializeCachedClientCallback);
        }

        public static CachedClient[] DeserializeCachedClientArray(string cachedClientArrayJson)
        {
            List<CachedClient> result = VALMEBEX.Serializer.DeserializeObjectArray<CachedClient>(cachedClientArrayJson,
                CreateCachedClient, DeserializeCachedClientCallback);
            if (result == null)
                return null;
            return result.ToArray();
        }

        /// <summary>
        /// Collections are written only when non-null and non-empty. Example: a client with two
        /// subscriptions, no bindings and no messages produces keys ci, si, la, s and dk; on
        /// reading, b, m and mo never arrive, so those fields keep whatever CachedClient's
        /// constructor sets.
        /// </summary>
        private static void SerializeCachedClientCallback(CachedClient cachedClient,
            Dictionary<string, string> jsonObject)
        {
            jsonObject["ci"] = VALMEBEX.Serializer.SerializeGuid(cachedClient.ClientId);
            jsonObject["si"] = VALMEBEX.Serializer.SerializeGuid(cachedClient.SessionId);
            jsonObject["la"] = VALMEBEX.Serializer.SerializeInteger(cachedClient.LastActivity);
            if (cachedClient.Subscriptions != null && cachedClient.Subscriptions.Count > 0)
                jsonObject["s"] = Serializer.SerializeSubscriptions(cachedClient.Subscriptions);
            if (cachedClient.Bindings != null && cachedClient.Bindings.Count > 0)
                jsonObject["b"] = Serializer.SerializeBindings(cachedClient.Bindings);
            if (cachedClient.Messages != null && cachedClient.Messages.Count > 0)
                jsonObject["m"] = Message.ToJsonMultiple(cachedClient.Messages.ToArray());
            if (cachedClient.MessagesOut != null && cachedClient.MessagesOut.Count > 0)
                jsonObject["mo"] = Message.ToJsonMultiple(cachedClient.MessagesOut.ToArray());
            Serializer.SerializeCachedItemCallback(cachedClient, jsonObject);
        }

        /// <summary>
        /// Known short keys are matched first; anything else goes to DeserializeCachedItemCallback,
        /// which handles dk.
        /// </summary>
        private static void DeserializeCachedClientCallback(CachedClient cachedClient,
            string name, string valueJson)
        {
            switch (name)
            {
                case "ci":  // clientId
                    cachedClient.ClientId = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
                    break;
                case "si":  // sessionId
                    cachedClient.SessionId = VALMEBEX.Serializer.DeserializeGuid(valueJson).Value;
                    break;
                case "la":  // lastActivity
                    cachedClient.LastActivity = VALMEBEX.Serializer.DeserializeInteger(valueJson).Value;
                    break;
                case "s":  // subscriptions
                    cachedClient.Subscriptions = DeserializeSubscriptions(valueJson);
                    break;
                case "b":  // bindings
                    cachedClient.Bindings = DeserializeBindings(valueJson);
                    break;
                case "m":  // messages
                    // Both message queues are rebuilt as new lists from the deserialized message
                    // arrays.
                    cachedClient.Messages = new List<Message>(Message.FromJsonMultiple(valueJson));
                    break;
                case "mo":  // messagesOut
                    cachedClient.MessagesOut = new List<Message>(Message.FromJsonMultiple(valueJson));
                    break;
                default:
                    Serializer.DeserializeCachedItemCallback(cachedClient, name, valueJson);
                    break;
            }
        }

        /// <summary>
        /// Factory for the reader; fields absent from the JSON keep the constructor's values.
        /// </summary>
        private static CachedClient CreateCachedClient()
        {
            return new CachedClient();
        }

        public static string SerializeCachedSubscription(CachedSubscription cachedSubscription)
        {
            return VALMEBEX.Serializer.SerializeObject<CachedSubscription>(cachedSubscription,
                SerializeCachedSubscriptionCallback);
        }

        public static CachedSubscription DeserializeCachedSubscription(string cachedSubscriptionJson)
        {
            return VALMEBEX.Serializer.DeserializeObject<CachedSubscription>(cachedSubscriptionJson,
                CreateCachedSubscription, DeserializeCachedSubscriptionCallback);
        }

        public static string SerializeCachedSubscriptionArray(CachedSubscription[] cachedSubscriptions)
        {
            return VALMEBEX.Serializer.SerializeObjectArray<CachedSubscription>(cachedSubscriptions,
                SerializeCachedSubscriptionCallback);
        }

        public static CachedSubscription[] DeserializeCachedSubscriptionArray(string cachedSubscriptionArrayJson)
        {
            List<CachedSubscription> result = VALMEBEX.Serializer.DeserializeObjectArray<CachedSubscription>(cachedSubscriptionArrayJson,
                CreateCachedSubscription, DeserializeCachedSubscriptionCallback);
            if (result == null)
                return null;
            return result.ToArray();
        }

        private static void SerializeCachedSubscriptionCallback(CachedSubscription cachedSubscription,
            Dictionary<string, string> jsonObject)
        {
            // The channel is always written; client ids only when there is at least one.
            jsonObject["c"] = VALMEBEX.Serializer.SerializeString(cachedSubscription.Channel);
            if (cachedSubscription.ClientIds != null && cachedSubscription.ClientIds.Count > 0)
                jsonObject["cis"] = VALMEBEX.Serializer.SerializeGuidArray(cachedSubscription.ClientIds.ToArray());
            Serializer.SerializeCachedItemCallback(cachedSubscription, jsonObject);
        }

        private static void DeserializeCachedSubscriptionCallback(CachedSubscription cachedSubscription,
            string name, string valueJson)
        {
            switch (name)
            {
                case "c":  // channel
                    cachedSubscription.Channel = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "cis":  // clientIds
                    // Loading into a HashSet collapses any repeated client id in the JSON to one
                    // entry.
                    cachedSubscription.ClientIds = new HashSet<Guid>(VALMEBEX.Serializer.DeserializeGuidArray(valueJson));
                    break;
                default:
                    Serializer.DeserializeCachedItemCallback(cachedSubscription, name, valueJson);
                    break;
            }
        }

        private static CachedSubscription CreateCachedSubscription()
        {
            return new CachedSubscription();
        }

        public static string SerializeCachedBinding(CachedBinding cachedBinding)
        {
            return VALMEBEX.Serializer.SerializeObject<CachedBinding>(cachedBinding,
                SerializeCachedBindingCallback);
        }

        public static CachedBinding DeserializeCachedBinding(string cachedBindingJson)
        {
            return VALMEBEX.Serializer.DeserializeObject<CachedBinding>(cachedBindingJson,
                CreateCachedBinding, DeserializeCachedBindingCallback);
        }

        public static string SerializeCachedBindingArray(CachedBinding[] cachedBindings)
        {
            return VALMEBEX.Serializer.SerializeObjectArray<CachedBinding>(cachedBindings,
                SerializeCachedBindingCallback);
        }

        public static CachedBinding[] DeserializeCachedBindingArray(string cachedBindingArrayJson)
        {
            List<CachedBinding> result = VALMEBEX.Serializer.DeserializeObjectArray<CachedBinding>(cachedBindingArrayJson,
                CreateCachedBinding, DeserializeCachedBindingCallback);
            if (result == null)
                return null;
            return result.ToArray();
        }

        private static void SerializeCachedBindingCallback(CachedBinding cachedBinding,
            Dictionary<string, string> jsonObject)
        {
            // The record key is always written; client ids follow the same non-empty rule as
            // subscriptions.
            jsonObject["rk"] = VALMEBEX.Serializer.SerializeString(cachedBinding.RecordKey);
            if (cachedBinding.ClientIds != null && cachedBinding.ClientIds.Count > 0)
                jsonObject["cis"] = VALMEBEX.Serializer.SerializeGuidArray(cachedBinding.ClientIds.ToArray());
            Serializer.SerializeCachedItemCallback(cachedBinding, jsonObject);
        }

        private static void DeserializeCachedBindingCallback(CachedBinding cachedBinding,
            string name, string valueJson)
        {
            switch (name)
            {
                case "rk":  // recordKey
                    cachedBinding.RecordKey = VALMEBEX.Serializer.DeserializeString(valueJson);
                    break;
                case "cis":  // clientIds
                    // As with subscriptions, repeated client ids collapse to one entry in the
                    // HashSet.
                    cachedBinding.ClientIds = new HashSet<Guid>(VALMEBEX.Serializer.DeserializeGuidArray(valueJson));
                    break;
                default:
                    Serializer.DeserializeCachedItemCallback(cachedBinding, name, valueJson);
                    break;
            }
        }

        private static CachedBinding CreateCachedBinding()
        {
            return new CachedBinding();
        }
    }
}
