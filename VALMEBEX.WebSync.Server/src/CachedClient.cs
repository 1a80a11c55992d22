/*
 * Holds one client's cached state: its IDs, a last-activity tick stamp, queued messages, bindings
 * and subscriptions. Each of these collections has its own lock object, so work on one does not
 * wait on the others. Messages move in two steps. AddMessage queues them, and PickUpMessages hands
 * out a copy and parks the same messages in MessagesOut. RemovePickedUpMessages then drops them
 * once they are delivered, or ReaddPickedUpMessages puts them back at the front of the queue.
 * Bindings and subscriptions are read through Clone() calls made under their lock, and JSON
 * conversion is passed to Serializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>
    /// CachedClient represents a client instance in the cache/database.
    /// </summary>
    [Serializable]
    public class CachedClient : CachedItem
    {
        #region Constructors

        /// <summary>
        /// Leaves both IDs as Guid.Empty and LastActivity at zero; the messages, bindings,
        /// subscriptions and their locks are still created by the field initializers.
        /// </summary>
        internal CachedClient()
        {
        }

        /// <summary>
        /// lastActivity is a tick stamp from the cache's own clock (Cache.GetCurrentTimestamp
        /// returns Environment.TickCount), not a DateTime, so after the tick count wraps it can be
        /// negative.
        /// </summary>
        public CachedClient(Guid clientId, Guid sessionId, Guid domainKey, int lastActivity)
            : base(domainKey)
        {
            this.ClientId = clientId;
            this.SessionId = sessionId;
            this.LastActivity = lastActivity;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The ID of the client.
        /// </summary>
        public System.Guid ClientId { get; internal set; }

        /// <summary>
        /// The ID of the session.
        /// </summary>
        public System.Guid SessionId { get; internal set; }

        /// <summary>
        /// Only counts queued messages; messages already picked up and waiting in MessagesOut are
        /// not counted.
        /// </summary>
        public bool HasMessages
        {
            get { return this.Messages.Count > 0; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Messages holds what is queued and not yet picked up, and MessagesOut holds what
        /// PickUpMessages handed out and is awaiting removal or re-queueing; MessagesLock guards
        /// both.
        /// </summary>
        internal List<Message> Messages = new List<Message>();
        internal List<Message> MessagesOut = new List<Message>();
        private object MessagesLock = new object();
        internal Bindings Bindings = new Bindings();
        private object BindingsLock = new object();
        internal Subscriptions Subscriptions = new Subscriptions();
        private object SubscriptionsLock = new object();
        /// <summary>
        /// volatile so a value written by SetLastActivity on one thread is seen by other threads
        /// that read it without a lock.
        /// </summary>
        internal volatile int LastActivity;

        #endregion

        #region Methods

        public int GetLastActivity()
        {
            return this.LastActivity;
        }

        public void SetLastActivity(int timestamp)
        {
            this.LastActivity = timestamp;
        }

        /// <summary>
        /// Binds a value to a key.
        /// </summary>
        /// <param name="record">The bound record to bind to.</param>
        /// <returns></returns>
        public bool Bind(Record record)
        {
            lock (this.BindingsLock)
            {
                // Stores record.Duplicate() rather than the caller's instance; Bind returns true
                // in every case and does not check any result of Bindings.Add.
                this.Bindings.Add(record.Duplicate());
            }

            return true;
        }

        /// <summary>
        /// Unbinds from a key.
        /// </summary>
        /// <param name="record">The bound record to unbind from.</param>
        /// <returns></returns>
        public bool Unbind(Record record)
        {
            var unbound = false;

            lock (this.BindingsLock)
            {
                // Looks the binding up by key alone, then copies its stored ValueJson and Private
                // onto the caller's record so the caller can report what was removed; if no
                // binding has that key, the record is left as it was and false is returned.
                var binding = this.Bindings.GetRecord(record.Key);

                if (binding != null)
                {
                    unbound = this.Bindings.Remove(binding);

                    record.ValueJson = binding.ValueJson;
                    record.Private = binding.Private;
                }
            }

            return unbound;
        }

        /// <summary>
        /// Subscribes to a channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="tag">The subscribe tag.</param>
        /// <returns></returns>
        public bool Subscribe(string channel, string tag)
        {
            lock (this.SubscriptionsLock)
            {
                // The subscription is the (channel, tag) pair, and the result of Subscriptions.Add
                // is returned as it is.
                return this.Subscriptions.Add(new Subscription(channel, tag));
            }
        }

        /// <summary>
        /// Unsubscribes from a channel.
        /// </summary>
        /// <param name="channel">The channel.</param>
        /// <param name="tag">The tag</param>
        /// <returns></returns>
        public bool Unsubscribe(string channel, string tag)
        {
            lock (this.SubscriptionsLock)
            {
                // Removes by a freshly built Subscription with the same channel and tag, so a
                // match depends on how Subscriptions compares entries.
                return this.Subscriptions.Remove(new Subscription(channel, tag));
            }
        }

        public bool IsSubscribed(string channel)
        {
            lock (this.SubscriptionsLock)
            {
                // Compares the channel only and ignores tags, so one subscription to the channel
                // under any tag is enough to return true.
                foreach (Subscription subscription in this.Subscriptions)
                {
                    if (subscription.Channel == channel)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public Subscriptions GetSubscriptions()
        {
            lock (this.SubscriptionsLock)
            {
                return this.Subscriptions.Clone();
            }
        }

        public Bindings GetBindings()
        {
            lock (this.BindingsLock)
            {
                return this.Bindings.Clone();
            }
        }

        public void AddMessage(Message message)
        {
            lock (this.MessagesLock)
            {
                this.Messages.Add(message);
            }
        }

        /// <summary>
        /// Picks up messages meant for this client only.
        /// </summary>
        public List<Message> PickUpMessages()
        {
            List<Message> messages = null;

            // Returns null, not an empty list, when nothing is queued, so callers must check for
            // null.
            if (this.Messages.Count > 0)
            {
                lock (this.MessagesLock)
                {
                    // The copy for the caller, the move to MessagesOut and the clear all happen
                    // under one lock, so a message added by AddMessage cannot slip in between the
                    // copy and the clear.
                    messages = new List<Message>(this.Messages);
                    this.MessagesOut.AddRange(this.Messages);
                    this.Messages.Clear();
                }
            }

            return messages;
        }

        public void RemovePickedUpMessages()
        {
            lock (this.MessagesLock)
            {
                this.MessagesOut.Clear();
            }
        }

        public void ReaddPickedUpMessages()
        {
            lock (this.MessagesLock)
            {
                // Inserts at index 0 so re-added messages come before any that arrived after the
                // pick-up, and their original order is kept.
                this.Messages.InsertRange(0, this.MessagesOut);
                this.MessagesOut.Clear();
            }
        }

        public string ToJson()
        {
            return CachedClient.ToJson(this);
        }

        public static string ToJson(CachedClient cachedClient)
        {
            return Serializer.SerializeCachedClient(cachedClient);
        }

        public static CachedClient FromJson(string cachedClientJson)
        {
            return Serializer.DeserializeCachedClient(cachedClientJson);
        }

        #endregion
    }
}
