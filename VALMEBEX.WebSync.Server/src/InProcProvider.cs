/*
 * Provides the push-provider operations for a server that keeps all client state in its own
 * process. Startup, shutdown, registration, heartbeat and every Store* hook are empty, and
 * PersistsClients reports false, so nothing is written outside the process. Publish and notify
 * both hand the message to the base class's DistributeMessage. Every GetGlobal* query, along with
 * GetSubscriptions and GetBindings, is answered from this instance's Cache, so "global" here means
 * the clients this process holds.
 */
using System;

namespace VALMEBEX.WebSync.Server
{
    public class InProcProvider : StickyPushProvider
    {
        #region Methods

        /// <summary>
        /// false tells callers that client state is not saved to any external store by this
        /// provider.
        /// </summary>
        public override bool PersistsClients()
        {
            return false;
        }

        public override void Startup()
        {
        }

        public override void Shutdown()
        {
        }

        public override void Register(Guid serverId, string serverName)
        {
        }

        public override void Heartbeat(Guid serverId, string serverName)
        {
        }

        public override void StoreClient(Guid clientId, Guid sessionId, Guid domainKey, Guid serverId)
        {
        }

        public override void StoreDisconnectedClient(Guid clientId, Guid sessionId, Guid domainKey)
        {
        }

        /// <summary>
        /// Returns an empty array whatever it is given, so no clients are reported back from the
        /// idle-disconnect pass.
        /// </summary>
        public override ClientReference[] StoreIdleDisconnectedClients(ClientReference[] clients, int allowedServerInactivity)
        {
            return new ClientReference[0];
        }

        public override void StoreBoundRecords(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
        {
        }

        public override void StoreUnboundRecords(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
        {
        }

        public override void StoreSubscribedChannels(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag)
        {
        }

        public override void StoreUnsubscribedChannels(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag)
        {
        }

        /// <summary>
        /// Publish and notify take the same path; DistributeMessage in the base class decides which
        /// cached clients receive the message.
        /// </summary>
        public override bool PublishMessage(Message message, Guid domainKey)
        {
            return this.DistributeMessage(message, domainKey);
        }

        public override bool NotifyMessage(Message message, Guid domainKey)
        {
            return this.DistributeMessage(message, domainKey);
        }

        /// <summary>
        /// Looks only in the local Cache; a client not held by this process is not found.
        /// </summary>
        public override ClientReference GetGlobalClient(Guid clientId, Guid domainKey)
        {
            return this.Cache.GetClient(clientId, domainKey);
        }

        public override int GetGlobalClientCount(Guid domainKey)
        {
            return this.Cache.GetClientCount(domainKey);
        }

        public override int GetGlobalSubscribedClientCount(string channel, Guid domainKey)
        {
            return this.Cache.GetSubscribedClientCount(channel, domainKey);
        }

        public override int GetGlobalBoundClientCount(Record record, Guid domainKey)
        {
            return this.Cache.GetBoundClientCount(record, domainKey);
        }

        public override Guid[] GetGlobalClientIds(Guid domainKey)
        {
            return this.Cache.GetClientIds(domainKey);
        }

        public override ClientReference[] GetGlobalClients(Guid domainKey)
        {
            return this.Cache.GetClients(domainKey);
        }

        public override Guid[] GetGlobalSubscribedClientIds(string channel, Guid domainKey)
        {
            return this.Cache.GetSubscribedClientIds(channel, domainKey);
        }

        public override ClientReference[] GetGlobalSubscribedClients(string channel, Guid domainKey)
        {
            return this.Cache.GetSubscribedClients(channel, domainKey);
        }

        public override Guid[] GetGlobalBoundClientIds(Record record, Guid domainKey)
        {
            return this.Cache.GetBoundClientIds(record, domainKey);
        }

        public override ClientReference[] GetGlobalBoundClients(Record record, Guid domainKey)
        {
            return this.Cache.GetBoundClients(record, domainKey);
        }

        public override Subscriptions GetSubscriptions(Guid clientId, Guid domainKey)
        {
            return this.Cache.GetSubscriptions(clientId, domainKey);
        }

        public override Bindings GetBindings(Guid clientId, Guid domainKey)
        {
            return this.Cache.GetBindings(clientId, domainKey);
        }

        #endregion
    }
}
