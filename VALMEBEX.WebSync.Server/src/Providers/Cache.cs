/*
 * Keeps an in-memory registry of connected clients keyed by ClientIdentity, plus a table of
 * channel subscriptions keyed by the domain key joined to the channel name. AddClient must run
 * first: bind, subscribe, keep-alive and pickup calls return null, false or an empty result for
 * identities that were never added. Subscribing links both tables, because the client records the
 * channel and the shared subscription records the client; RemoveClient and UnsubscribeClient undo
 * both sides. Writes take a per-table lock, single-key reads are unlocked, and scans either hold
 * the lock or copy the values under it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using VALMEBEX.WebSync.Core;

using log4net;

namespace VALMEBEX.WebSync.Server.Providers {
  [Serializable()]
  internal class Cache {
    #region Variables

    [NonSerialized]
    private static readonly ILog Log = LogManager.GetLogger(typeof(Cache));
    /// <summary>
    /// Maps ClientIdentity to CachedClient, so lookups depend on ClientIdentity's Equals and
    /// GetHashCode.
    /// </summary>
    private Hashtable CachedClients = new Hashtable();
    /// <summary>
    /// Maps domainKey + channel to one CachedSubscription shared by every client of that domain on
    /// that channel; for example, domain "d1" and channel "news" give the key "d1news".
    /// </summary>
    private Hashtable CachedSubscriptions = new Hashtable();
    /// <summary>
    /// Clients and subscriptions have separate locks, so a write to one table does not wait on the
    /// other.
    /// </summary>
    private object CachedClientsLock = new Object();
    private object CachedSubscriptionsLock = new Object();

    #endregion

    #region Constructors

    public Cache() {

    }

    #endregion

    #region Client Methods

    /// <summary>
    /// This read takes no lock and gives null for an unknown identity, which the methods below
    /// treat as "client not found".
    /// </summary>
    public CachedClient GetClient(ClientIdentity clientIdentity) {
      return (CachedClients[clientIdentity] as CachedClient);
    }
    /// <summary>
    /// An identity that is already cached is left alone, so its existing bindings and subscriptions
    /// are not replaced by an empty entry.
    /// </summary>
    public void AddClient(ClientIdentity clientIdentity) {
      if (GetClient(clientIdentity) != null) {
        return;
      }

      var cachedClient = new CachedClient { Identity = clientIdentity };
      lock (CachedClientsLock) {
        CachedClients[clientIdentity] = cachedClient;
      }
    }
    /// <summary>
    /// The client leaves the client table first and is then detached from the subscription of each
    /// channel it lists in its own domain; the result is false only when the identity was not
    /// cached.
    /// </summary>
    public bool RemoveClient(ClientIdentity clientIdentity) {
      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return false;
      }

      lock (CachedClientsLock) {
        CachedClients.Remove(clientIdentity);
      }

      foreach (var channel in cachedClient.GetSubscribedChannels()) {
        CachedSubscription subscription = GetSubscription(channel, clientIdentity.DomainKey);
        if (subscription != null) {
          subscription.Remove(cachedClient);
        }
      }

      return true;
    }
    public void RemoveClients(ClientIdentity[] clientIdentities) {
      foreach (var clientIdentity in clientIdentities) {
        RemoveClient(clientIdentity);
      }
    }
    /// <summary>
    /// The values are copied under the lock and the results are built outside it, so the
    /// CachedClient calls below run without holding CachedClientsLock.
    /// </summary>
    public ExistingClient[] GetExistingClients() {
      ArrayList cachedClients;
      lock (CachedClientsLock) {
        cachedClients = new ArrayList(CachedClients.Values);
      }

      var existingClients = new List<ExistingClient>();
      foreach (CachedClient cachedClient in cachedClients) {
        existingClients.Add(new ExistingClient {
          Identity = cachedClient.Identity,
          BoundRecords = cachedClient.GetBoundRecords(),
          SubscribedChannels = cachedClient.GetSubscribedChannels()
        });
      }

      return existingClients.ToArray();
    }

    #endregion

    #region Stats Methods
    public int GetClientCount(string domainKey) {
      var clientCount = 0;
      lock (CachedClientsLock) {
        foreach (CachedClient cachedClient in CachedClients.Values) {
          if (cachedClient.Identity.DomainKey == domainKey) {
            clientCount++;
          }
        }
      }

      return clientCount;
    }
    /// <summary>
    /// Counts clients across every domain without taking the lock.
    /// </summary>
    internal int GetClientCount() {
      return CachedClients.Count;
    }
    public int GetSubscribedClientCount(string channel, string domainKey) {
      var subscription = GetSubscription(channel, domainKey);
      if (subscription == null) {
        return 0;
      }

      return subscription.GetClientCount();
    }
    public string[] GetClientIds(string domainKey) {
      var clients = new List<string>();
      lock (CachedClientsLock) {
        foreach (CachedClient cachedClient in CachedClients.Values) {
          if (cachedClient.Identity.DomainKey == domainKey) {
            clients.Add(cachedClient.Identity.ClientId);
          }
        }
      }

      return clients.ToArray();
    }
    /// <summary>
    /// Gives an empty array rather than null when nobody in this domain has subscribed to the
    /// channel.
    /// </summary>
    public string[] GetSubscribedClientIds(string channel, string domainKey) {
      var subscription = GetSubscription(channel, domainKey);
      if (subscription == null) {
        return new string[]{};
      }

      var cachedClients = subscription.GetClients();
      return cachedClients.ConvertAll(delegate(CachedClient x) { return x.Identity.ClientId; }).ToArray();
    }
    public SubscribedClient[] GetSubscribedClients(string channel, string domainKey) {
      var subscription = GetSubscription(channel, domainKey);
      if (subscription == null) {
        return new SubscribedClient[] { };
      }

      var cachedClients = subscription.GetClients();
      return cachedClients.ConvertAll(delegate(CachedClient x) { return new SubscribedClient { Id = x.Identity.ClientId, BoundRecords = x.GetBoundRecords() }; }).ToArray();
    }

    #endregion

    #region Idling Methods
    public IdledClient[] GetIdledClients(int allowedInactivity) {
      ArrayList cachedClients;
      lock (CachedClientsLock) {
        cachedClients = new ArrayList(CachedClients.Values);
      }

      // This is the cutoff: a client has idled out when its last activity is at or before now
      // minus allowedInactivity.
      var currentTime = Environment.TickCount - allowedInactivity;
      // A gap wider than this (2^30 - 1, a quarter of the 32-bit range) is taken to mean the two
      // values lie on opposite sides of a TickCount wrap.
      var maxBounds = 1073741823;
      var idledClients = new List<IdledClient>();

      foreach (CachedClient cachedClient in cachedClients) {
        long offsetTicks = cachedClient.GetLastActivity();
        if (Math.Abs(offsetTicks - currentTime) > maxBounds) {
          if (offsetTicks < currentTime) {
            // If last activity is -2147483000 (just after a wrap) and the cutoff is 2147483000,
            // then 2147483647 + 648 = 2147484295 lies above the cutoff, so the client stays
            // active.
            offsetTicks = (long)Int32.MaxValue + (offsetTicks - Int32.MinValue);
          } else {
            // If the cutoff has wrapped to -2147483000 and last activity is 2147483000, then
            // -2147483648 - 647 = -2147484295 lies below the cutoff, so the client is idle.
            offsetTicks = (long)Int32.MinValue - (Int32.MaxValue - offsetTicks);
          }
        }

        if (offsetTicks <= currentTime) {
          if (Log.IsDebugEnabled) {
            Log.DebugFormat("The client {0}, domainKey {1} has idled out.", cachedClient.Identity.ClientId, cachedClient.Identity.DomainKey);
          }

          idledClients.Add(new IdledClient {
            Identity = cachedClient.Identity,
            BoundRecords = cachedClient.GetBoundRecords(),
            SubscribedChannels = cachedClient.GetSubscribedChannels()
          });
        }
      }

      return idledClients.ToArray();
    }

    #endregion

    #region KeepAlive Methods
    public bool KeepAlive(ClientIdentity clientIdentity) {
      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return false;
      }

      cachedClient.KeepAlive();
      return true;
    }

    #endregion

    #region SubscribedClients Methods
    public bool VerifyClientExists(ClientIdentity clientIdentity, out BoundRecords boundRecords, out SubscribedChannels subscribedChannels) {
      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        boundRecords = null;
        subscribedChannels = null;
        return false;
      }

      boundRecords = cachedClient.GetBoundRecords();
      subscribedChannels = cachedClient.GetSubscribedChannels();
      return true;
    }

    #endregion

    #region Bind/Unbind Methods
    /// <summary>
    /// A null array or an unknown client gives null. Records with a null or empty Key are dropped,
    /// and for repeated keys the last one wins, so keys "a", "a", "" bind only the second "a". The
    /// result lists exactly the records passed to Bind.
    /// </summary>
    public Record[] BindClient(ClientIdentity clientIdentity, Record[] records) {
      if (records == null) {
        return null;
      }

      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return null;
      }

      //remove any potential duplicates
      var recordDictionary = new Dictionary<string, Record>();
      foreach (var record in records) {
        if (!String.IsNullOrEmpty(record.Key)) {
          recordDictionary[record.Key] = record;
        }
      }

      //add/replace appropriate records
      var boundRecords = new List<Record>();
      foreach (var record in recordDictionary.Values) {
        cachedClient.Bind(record);
        boundRecords.Add(record);
      }

      return boundRecords.ToArray();
    }
    /// <summary>
    /// This works like BindClient: the result lists the deduplicated records handed to Unbind,
    /// whether or not each was bound.
    /// </summary>
    public Record[] UnbindClient(ClientIdentity clientIdentity, Record[] records) {
      if (records == null) {
        return null;
      }

      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return null;
      }

      //remove any potential duplicates
      var recordDictionary = new Dictionary<string, Record>();
      foreach (var record in records) {
        if (!String.IsNullOrEmpty(record.Key)) {
          recordDictionary[record.Key] = record;
        }
      }

      //remove appropriate records
      var boundRecords = new List<Record>();
      foreach (var record in recordDictionary.Values) {
        cachedClient.Unbind(record);
        boundRecords.Add(record);
      }

      return boundRecords.ToArray();
    }

    #endregion

    #region Subscribe/Unsubscribe Methods
    public string[] SubscribeClient(ClientIdentity clientIdentity, string[] channels) {
      if (channels == null) {
        return null;
      }

      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return null;
      }

      //add clients to subscriptions
      var subscribedChannels = new List<string>();
      // The HashSet drops repeated channel names, and null or empty names are skipped and left out
      // of the result.
      foreach (var channel in new HashSet<string>(channels)) {
        if (!String.IsNullOrEmpty(channel)) {
          cachedClient.Subscribe(channel);

          // The domain/channel subscription is created on first use so the client can be added to
          // it.
          CachedSubscription subscription = GetsertSubscription(channel, cachedClient.Identity.DomainKey);
          subscription.Add(cachedClient);

          subscribedChannels.Add(channel);
        }
      }

      return subscribedChannels.ToArray();
    }
    public string[] UnsubscribeClient(ClientIdentity clientIdentity, string[] channels) {
      if (channels == null) {
        return null;
      }

      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return null;
      }

      //remove clients from subscriptions
      var unsubscribedChannels = new List<string>();
      foreach (var channel in new HashSet<string>(channels)) {
        if (!String.IsNullOrEmpty(channel)) {
          // A channel is reported as unsubscribed even when no subscription existed for it.
          cachedClient.Unsubscribe(channel);

          CachedSubscription subscription = GetSubscription(channel, cachedClient.Identity.DomainKey);
          if (subscription != null) {
            subscription.Remove(cachedClient);
          }

          unsubscribedChannels.Add(channel);
        }
      }

      return unsubscribedChannels.ToArray();
    }
    /// <summary>
    /// An unknown client gets an empty SubscribedChannels rather than null, unlike the bind and
    /// subscribe methods.
    /// </summary>
    public SubscribedChannels GetSubscribedChannels(ClientIdentity clientIdentity) {
      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return new SubscribedChannels();
      }

      return cachedClient.GetSubscribedChannels();
    }
    public BoundRecords GetBoundRecords(ClientIdentity clientIdentity) {
      var cachedClient = GetClient(clientIdentity);
      if (cachedClient == null) {
        return new BoundRecords();
      }

      return cachedClient.GetBoundRecords();
    }

    #endregion

    #region Distribute Methods
    /// <summary>
    /// Returns false only for an empty channel; finding no subscribers still counts as success.
    /// </summary>
    public bool DistributeMessage(Message message, ClientIdentity publisherIdentity, bool includePublisher) {
      if (String.IsNullOrEmpty(message.Channel)) {
        Log.Warn("Message channel is empty.  Cannot distribute.");
        return false;
      }

      // The lookup key is the domain key as stored, the same as when the client subscribed.
      var subscription = GetSubscription(message.Channel, publisherIdentity.DomainKey);
      if (subscription == null) {
        if (Log.IsDebugEnabled) {
          Log.Debug("No subscribers for channel " + message.Channel + " and key " + publisherIdentity.DomainKey + " were found.");
        }

        return true;
      }

      if (Log.IsDebugEnabled) {
        Log.Debug("Distributing message.");
      }

      // The publisher's ClientId and includePublisher are passed on to the subscription, which
      // performs the delivery.
      subscription.Distribute(message, publisherIdentity.ClientId, includePublisher);
      return true;
    }
    /// <summary>
    /// Unknown identities are skipped. The result is null when no client returned messages;
    /// ClientMessages is created lazily on the first client that has some.
    /// </summary>
    public ClientMessages PickupMessages(ClientIdentity[] clientIdentities) {  
      ClientMessages clientMessages = null;
      foreach (var clientIdentity in clientIdentities) {
        var cachedClient = GetClient(clientIdentity);
        if (cachedClient == null) {
          if (Log.IsDebugEnabled) {
            Log.Debug("Client " + clientIdentity.ClientId + " could not be found.  Could not pickup messages.");
          }
          continue;
        }

        var cachedMessages = cachedClient.PickupMessages();
        if (cachedMessages != null) {
          if (clientMessages == null) {
            clientMessages = new ClientMessages();
          }

          clientMessages[clientIdentity] = cachedMessages;
        }
      }

      return clientMessages;
    }

    #endregion

    #region Subscription Methods
    /// <summary>
    /// The key is built the same way as in GetsertSubscription, and the read takes no lock.
    /// </summary>
    private CachedSubscription GetSubscription(string channel, string domainKey) {
      return (CachedSubscriptions[domainKey + channel] as CachedSubscription);
    }
    /// <summary>
    /// Get-or-insert: the subscription is created under the lock if missing, then read back through
    /// GetSubscription after the lock is released.
    /// </summary>
    private CachedSubscription GetsertSubscription(string channel, string domainKey) {
      var key = domainKey + channel;
      lock (CachedSubscriptionsLock) {
        if (!CachedSubscriptions.ContainsKey(key)) {
          CachedSubscriptions.Add(key, new CachedSubscription());
        }
      }

      return GetSubscription(channel, domainKey);
    }

    #endregion
  }
}
