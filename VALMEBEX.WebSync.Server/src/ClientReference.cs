/*
 * Describes one client by its ids, domain key and current bindings and subscriptions, and converts
 * such descriptions to and from JSON through the Serializer in this namespace.
 * WebSyncClientReference adds actions taken for that client: notifications and publications go to
 * RequestHandler with this client's id, domain key and bindings, while bind, unbind, subscribe and
 * unsubscribe calls go to RequestHandler and then mirror what it reports into the local Bindings
 * or Subscriptions before running an optional callback. Each action has a short overload that
 * discards the reported records or channels and a full overload that returns them.
 */
using System;
using System.Collections.Generic;
using VALMEBEX;

namespace VALMEBEX.WebSync.Server
{
    [Serializable]
    public class ClientReference : Dynamic
    {
        /// <example>d9f9e2fb-63b7-436a-ad5a-1dacfc166cf1</example>
        /// <value>
        /// <para>Gets the Id of the client.</para>
        /// </value>
        public Guid ClientId
        {
            get;
            internal set;
        }

        /// <value>
        /// <para>Gets the session Id of the client.</para>
        /// </value>
        public Guid SessionId
        {
            get;
            internal set;
        }

        /// <value>
        /// <para>Gets the domain key of the client.</para>
        /// </value>
        public Guid DomainKey
        {
            get;
            internal set;
        }

        public Bindings Bindings
        {
            get;
            internal set;
        }

        public Subscriptions Subscriptions
        {
            get;
            internal set;
        }

        /// <summary>
        /// A null client leaves every property at its default: empty GUIDs and null Bindings and
        /// Subscriptions.
        /// </summary>
        public ClientReference(CachedClient client)
        {
            if (client != null)
            {
                ClientId = client.ClientId;
                SessionId = client.SessionId;
                DomainKey = client.DomainKey;
                Bindings = client.GetBindings();
                Subscriptions = client.GetSubscriptions();
            }
        }

        /// <summary>
        /// Takes the five property values from another reference; a null source gives the same
        /// defaults as a null client.
        /// </summary>
        public ClientReference(ClientReference clientReference)
        {
            if (clientReference != null)
            {
                ClientId = clientReference.ClientId;
                SessionId = clientReference.SessionId;
                DomainKey = clientReference.DomainKey;
                Bindings = clientReference.Bindings;
                Subscriptions = clientReference.Subscriptions;
            }
        }

        public ClientReference(Guid clientId, Guid sessionId, Guid domainKey, Bindings bindings, Subscriptions subscriptions)
        {
            ClientId = clientId;
            SessionId = sessionId;
            DomainKey = domainKey;
            Bindings = bindings;
            Subscriptions = subscriptions;
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Writes the names clientId, domainKey, sessionId, bindings and subscriptions; the two
        /// collections are written only when non-null.
        /// </summary>
        public static string ToJson(ClientReference clientReference)
        {
            return Serializer.SerializeClientReference(clientReference);
        }

        /// <summary>
        /// Always builds a plain ClientReference, so a WebSyncClientReference sent through JSON
        /// comes back without its callbacks and without the action methods.
        /// </summary>
        public static ClientReference FromJson(string clientReferenceJson)
        {
           return Serializer.DeserializeClientReference(clientReferenceJson);
        }

        public static string ToJsonMultiple(ClientReference[] clientReferences)
        {
            return Serializer.SerializeClientReferenceArray(clientReferences);
        }

        /// <summary>
        /// Returns null when the array deserializer gives null, otherwise an array in the order it
        /// produced.
        /// </summary>
        public static ClientReference[] FromJsonMultiple(string clientReferencesJson)
        {
            return Serializer.DeserializeClientReferenceArray(clientReferencesJson);
        }
    }

    /// <summary>
    /// Lets server code act as a given client. The four internal callbacks are optional hooks run
    /// after the local Bindings or Subscriptions change; a null callback is skipped.
    /// </summary>
    public class WebSyncClientReference : ClientReference
    {
        internal Action<Record[]> BindCallback
        {
            get;
            set;
        }

        internal Action<Record[]> UnbindCallback
        {
            get;
            set;
        }

        internal Action<string[], string> SubscribeCallback
        {
            get;
            set;
        }

        internal Action<string[], string> UnsubscribeCallback
        {
            get;
            set;
        }

        public WebSyncClientReference(CachedClient client)
            : base(client)
        {
        }

        public WebSyncClientReference(ClientReference clientReference)
            : base(clientReference)
        {
        }

        public WebSyncClientReference(Guid clientId, Guid sessionId, Guid domainKey, Bindings bindings, Subscriptions subscriptions)
            : base(clientId, sessionId, domainKey, bindings, subscriptions)
        {
        }

        /// <summary>
        /// The clientId argument is the target of the notification; this reference's own ClientId,
        /// DomainKey and Bindings are passed to RequestHandler alongside it.
        /// </summary>
        public Notification Notify(Guid clientId, string dataJson, string tag = null)
        {
            return RequestHandler.Notify(clientId, dataJson, tag, ClientId, DomainKey, Bindings);
        }

        public Notification Notify(Guid clientId, byte[] dataBytes, string tag = null)
        {
            return RequestHandler.Notify(clientId, dataBytes, tag, ClientId, DomainKey, Bindings);
        }

        public Notification Notify(Notification notification)
        {
            return RequestHandler.Notify(notification, ClientId, DomainKey, Bindings);
        }

        public Notification[] Notify(Notification[] notifications)
        {
            return RequestHandler.Notify(notifications, ClientId, DomainKey, Bindings);
        }

        /// <summary>
        /// Same pattern as Notify with a channel as the target; the tag is null when omitted.
        /// </summary>
        public Publication Publish(string channel, string dataJson, string tag = null)
        {
            return RequestHandler.Publish(channel, dataJson, tag, ClientId, DomainKey, Bindings);
        }

        public Publication Publish(string channel, byte[] dataBytes, string tag = null)
        {
            return RequestHandler.Publish(channel, dataBytes, tag, ClientId, DomainKey, Bindings);
        }

        public Publication Publish(Publication publication)
        {
            return RequestHandler.Publish(publication, ClientId, DomainKey, Bindings);
        }

        public Publication[] Publish(Publication[] publications)
        {
            return RequestHandler.Publish(publications, ClientId, DomainKey, Bindings);
        }

        /// <summary>
        /// Discards the records RequestHandler reports; use the overload with boundRecords to see
        /// them.
        /// </summary>
        public bool Bind(string key, string valueJson)
        {
            Record[] boundRecords;
            return Bind(key, valueJson, out boundRecords);
        }

        /// <summary>
        /// Mirrors boundRecords into Bindings whatever the returned result is, since AddRecords
        /// only checks that the array is non-null. Example: a call that reports one record adds it
        /// to Bindings and then passes that one-element array to BindCallback.
        /// </summary>
        public bool Bind(string key, string valueJson, out Record[] boundRecords)
        {
            bool result = RequestHandler.Bind(ClientId, key, valueJson, out boundRecords, false, DomainKey);
            AddRecords(boundRecords);
            return result;
        }

        public bool Bind(Record record)
        {
            Record[] boundRecords;
            return Bind(record, out boundRecords);
        }

        public bool Bind(Record record, out Record[] boundRecords)
        {
            bool result = RequestHandler.Bind(ClientId, record, out boundRecords, false, DomainKey);
            AddRecords(boundRecords);
            return result;
        }

        public bool BindMany(Record[] records)
        {
            Record[] boundRecords;
            return BindMany(records, out boundRecords);
        }

        /// <summary>
        /// The local mirror uses the reported records, not the records argument, so Bindings only
        /// gains what RequestHandler put in boundRecords.
        /// </summary>
        public bool BindMany(Record[] records, out Record[] boundRecords)
        {
            bool result = RequestHandler.BindMany(ClientId, records, out boundRecords, false, DomainKey);
            AddRecords(boundRecords);
            return result;
        }

        public bool Unbind(string key)
        {
            Record[] unboundRecords;
            return Unbind(key, out unboundRecords);
        }

        public bool Unbind(string key, out Record[] unboundRecords)
        {
            // Removal also follows the reported unboundRecords; a null or empty report leaves
            // Bindings unchanged.
            bool result = RequestHandler.Unbind(ClientId, key, out unboundRecords, false, DomainKey);
            RemoveRecords(unboundRecords);
            return result;
        }

        public bool Unbind(Record record)
        {
            Record[] unboundRecords;
            return Unbind(record, out unboundRecords);
        }

        public bool Unbind(Record record, out Record[] unboundRecords)
        {
            bool result = RequestHandler.Unbind(ClientId, record, out unboundRecords, false, DomainKey);
            RemoveRecords(unboundRecords);
            return result;
        }

        public bool UnbindMany(Record[] records)
        {
            Record[] unboundRecords;
            return UnbindMany(records, out unboundRecords);
        }

        public bool UnbindMany(Record[] records, out Record[] unboundRecords)
        {
            bool result = RequestHandler.UnbindMany(ClientId, records, out unboundRecords, false, DomainKey);
            RemoveRecords(unboundRecords);
            return result;
        }

        public bool Subscribe(string channel)
        {
            string[] subscribedChannels;
            return Subscribe(channel, out subscribedChannels);
        }

        /// <summary>
        /// Untagged subscribes record each channel with a null tag, and SubscribeCallback receives
        /// null for the tag.
        /// </summary>
        public bool Subscribe(string channel, out string[] subscribedChannels)
        {
            bool result = RequestHandler.Subscribe(ClientId, channel, out subscribedChannels, false, DomainKey);
            AddChannels(subscribedChannels, null);
            return result;
        }

        public bool SubscribeMany(string[] channels)
        {
            string[] subscribedChannels;
            return SubscribeMany(channels, out subscribedChannels);
        }

        public bool SubscribeMany(string[] channels, out string[] subscribedChannels)
        {
            bool result = RequestHandler.SubscribeMany(ClientId, channels, out subscribedChannels, false, DomainKey);
            AddChannels(subscribedChannels, null);
            return result;
        }

        public bool SubscribeWithTag(string channel, string tag)
        {
            string[] subscribedChannels;
            string subscribedTag;
            return SubscribeWithTag(channel, tag, out subscribedChannels, out subscribedTag);
        }

        public bool SubscribeWithTag(string channel, string tag, out string[] subscribedChannels, out string subscribedTag)
        {
            // The tag stored locally is subscribedTag as reported by RequestHandler, not the tag
            // argument, so both the Subscriptions entries and the callback follow the reported
            // value.
            bool result = RequestHandler.SubscribeWithTag(ClientId, channel, tag, out subscribedChannels, out subscribedTag, false, DomainKey);
            AddChannels(subscribedChannels, subscribedTag);
            return result;
        }

        public bool SubscribeManyWithTag(string[] channels, string tag)
        {
            string[] subscribedChannels;
            string subscribedTag;
            return SubscribeManyWithTag(channels, tag, out subscribedChannels, out subscribedTag);
        }

        public bool SubscribeManyWithTag(string[] channels, string tag, out string[] subscribedChannels, out string subscribedTag)
        {
            bool result = RequestHandler.SubscribeManyWithTag(ClientId, channels, tag, out subscribedChannels, out subscribedTag, false, DomainKey);
            AddChannels(subscribedChannels, subscribedTag);
            return result;
        }

        public bool Unsubscribe(string channel)
        {
            string[] unsubscribedChannels;
            return Unsubscribe(channel, out unsubscribedChannels);
        }

        public bool Unsubscribe(string channel, out string[] unsubscribedChannels)
        {
            // Removes Subscription values built with a null tag, so whether a tagged entry for the
            // same channel goes depends on how Subscriptions compares them.
            bool result = RequestHandler.Unsubscribe(ClientId, channel, out unsubscribedChannels, false, DomainKey);
            RemoveChannels(unsubscribedChannels, null);
            return result;
        }

        public bool UnsubscribeMany(string[] channels)
        {
            string[] unsubscribedChannels;
            return UnsubscribeMany(channels, out unsubscribedChannels);
        }

        public bool UnsubscribeMany(string[] channels, out string[] unsubscribedChannels)
        {
            bool result = RequestHandler.UnsubscribeMany(ClientId, channels, out unsubscribedChannels, false, DomainKey);
            RemoveChannels(unsubscribedChannels, null);
            return result;
        }

        public bool UnsubscribeWithTag(string channel, string tag)
        {
            string[] unsubscribedChannels;
            string unsubscribedTag;
            return UnsubscribeWithTag(channel, tag, out unsubscribedChannels, out unsubscribedTag);
        }

        public bool UnsubscribeWithTag(string channel, string tag, out string[] unsubscribedChannels, out string unsubscribedTag)
        {
            // Removal uses the reported unsubscribedTag, matching how SubscribeWithTag adds
            // entries.
            bool result = RequestHandler.UnsubscribeWithTag(ClientId, channel, tag, out unsubscribedChannels, out unsubscribedTag, false, DomainKey);
            RemoveChannels(unsubscribedChannels, unsubscribedTag);
            return result;
        }

        public bool UnsubscribeManyWithTag(string[] channels, string tag)
        {
            string[] unsubscribedChannels;
            string unsubscribedTag;
            return UnsubscribeManyWithTag(channels, tag, out unsubscribedChannels, out unsubscribedTag);
        }

        public bool UnsubscribeManyWithTag(string[] channels, string tag, out string[] unsubscribedChannels, out string unsubscribedTag)
        {
            bool result = RequestHandler.UnsubscribeManyWithTag(ClientId, channels, tag, out unsubscribedChannels, out unsubscribedTag, false, DomainKey);
            RemoveChannels(unsubscribedChannels, unsubscribedTag);
            return result;
        }

        /// <summary>
        /// Bindings must be non-null whenever records is non-null, or the loop throws; a reference
        /// built from a null client has null Bindings. The callback runs after all records are
        /// added, so it sees the updated Bindings.
        /// </summary>
        private void AddRecords(Record[] records)
        {
            if (records == null)
                return;
            foreach (Record record in records)
                Bindings.Add(record);
            if (BindCallback != null)
                BindCallback(records);
        }

        private void RemoveRecords(Record[] records)
        {
            if (records == null)
                return;
            foreach (Record record in records)
                Bindings.Remove(record);
            if (UnbindCallback != null)
                UnbindCallback(records);
        }

        /// <summary>
        /// Each channel is wrapped with the same tag, so one call adds entries sharing one tag;
        /// Subscriptions must be non-null when channels is.
        /// </summary>
        private void AddChannels(string[] channels, string tag)
        {
            if (channels == null)
                return;
            foreach (string channel in channels)
                Subscriptions.Add(new Subscription(channel, tag));
            if (SubscribeCallback != null)
                SubscribeCallback(channels, tag);
        }

        /// <summary>
        /// Builds a fresh Subscription per channel to remove, so the match depends on Subscriptions
        /// finding an equal entry for that channel and tag; the callback still runs if nothing
        /// matched.
        /// </summary>
        private void RemoveChannels(string[] channels, string tag)
        {
            if (channels == null)
                return;
            foreach (string channel in channels)
                Subscriptions.Remove(new Subscription(channel, tag));
            if (UnsubscribeCallback != null)
                UnsubscribeCallback(channels, tag);
        }
    }
}
