/*
 * Internal mesh message kinds: publish, notify, and lookups of clients, their ids or counts,
 * overall, subscribed or bound.
 */
namespace VALMEBEX.WebSync.Server {
    internal enum MeshMessageType {
        Publish = 1,
        Notify = 2,
        GetClient = 3,
        GetClientCount = 4,
        GetSubscribedClientCount = 5,
        GetBoundClientCount = 6,
        GetClientIds = 7,
        GetClients = 8,
        GetSubscribedClientIds = 9,
        GetSubscribedClients = 10,
        GetBoundClientIds = 11,
        GetBoundClients = 12,
    }
}
