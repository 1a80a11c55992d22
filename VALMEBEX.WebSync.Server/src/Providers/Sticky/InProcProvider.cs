/*
 * A sticky push provider that keeps nothing outside the process: startup, registration, heartbeat
 * and every Store method it overrides are empty. Client state is therefore held only wherever the
 * base class keeps it. Publishing passes the message straight to the inherited DistributeMessage,
 * and each stats query forwards its arguments unchanged to Cache and returns its answer.
 */
using VALMEBEX.WebSync.Core;

namespace VALMEBEX.WebSync.Server.Providers.Sticky {
  public class InProcProvider : StickyPushProvider {
    #region Server Methods
    public override void Startup() { }
    public override void Shutdown() { }
    public override void RegisterServer() { }

    #endregion

    #region Heartbeat

    public override void Heartbeat() { }

    #endregion

    #region Client Methods
    public override void StoreClient(ClientIdentity clientId) { }

    #endregion

    #region Record Methods
    public override void StoreBoundRecords(ClientIdentity clientIdentity, Core.Record[] records) { }
    public override void StoreUnboundRecords(ClientIdentity clientIdentity, Core.Record[] records) { }

    #endregion

    #region ClientChannel Methods
    public override void StoreSubscribedChannels(ClientIdentity clientId, string[] channels) { }
    public override void StoreUnsubscribedChannels(ClientIdentity clientId, string[] channels) { }

    #endregion

    #region Disconnect Methods
    public override void StoreDisconnectedClient(ClientIdentity clientIdentity) { }
    /// <summary>
    /// Returns an empty array rather than null, so callers can iterate the result and this provider
    /// reports no idled clients of its own.
    /// </summary>
    public override IdledClient[] StoreIdleDisconnectedClients(ClientIdentity[] clientIds) {
      //keep all existing behavior, allow cache to handle by default....
      return new IdledClient[] { };
    }

    #endregion

    #region Publish Methods
    public override bool PublishMessage(Core.Message message, ClientIdentity publisherIdentity, bool includePublisher) {
      // No store is written before delivery; the success flag is whatever DistributeMessage
      // returns.
      return DistributeMessage(message, publisherIdentity, includePublisher);
    }

    #endregion

    #region Stats Methods
    /// <summary>
    /// The stats methods add no logic of their own, so their results, including any empty result
    /// for unknown channels or clients, come straight from Cache.
    /// </summary>
    public override int GetClientCount(string domainKey) {
      return Cache.GetClientCount(domainKey);
    }
    public override int GetSubscribedClientCount(string channel, string domainKey) {
      return Cache.GetSubscribedClientCount(channel, domainKey);
    }
    public override string[] GetClientIds(string domainKey) {
      return Cache.GetClientIds(domainKey);
    }
    public override string[] GetSubscribedClientIds(string channel, string domainKey) {
      return Cache.GetSubscribedClientIds(channel, domainKey);
    }
    public override SubscribedClient[] GetSubscribedClients(string channel, string domainKey) {
      return Cache.GetSubscribedClients(channel, domainKey);
    }
    public override SubscribedChannels GetSubscribedChannels(ClientIdentity clientIdentity) {
      return Cache.GetSubscribedChannels(clientIdentity);
    }
    public override BoundRecords GetBoundRecords(ClientIdentity clientIdentity) {
      return Cache.GetBoundRecords(clientIdentity);
    }
    #endregion
  }
}
