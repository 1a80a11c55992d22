/*
 * Thread-safe set of the cached clients belonging to one subscription. All access to the set goes
 * through a single lock, and Distribute works on a snapshot from GetClients, so messages are added
 * to clients outside the lock and concurrent Add or Remove calls don't disturb the loop.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.WebSync.Core;
using log4net;

namespace VALMEBEX.WebSync.Server.Providers
{
  [Serializable]
  internal class CachedSubscription
  {
    [NonSerialized]
    private static readonly ILog Log = log4net.LogManager.GetLogger(typeof(CachedSubscription));
    private object ClientsLock = new object();
    /// <summary>
    /// A HashSet, so adding a client that is already present has no effect; equality is whatever
    /// CachedClient defines.
    /// </summary>
    private HashSet<CachedClient> Clients = new HashSet<CachedClient>();

    public void Add(CachedClient client)
    {
      lock (ClientsLock)
      {
        Clients.Add(client);
      }
    }

    public void Remove(CachedClient client)
    {
      lock (ClientsLock)
      {
        Clients.Remove(client);
      }
    }

    public List<CachedClient> GetClients()
    {
      List<CachedClient> clients;

      lock (ClientsLock)
      {
        // Copies the set under the lock so callers can iterate without holding it.
        clients = new List<CachedClient>(Clients);
      }

      return clients;
    }

    public int GetClientCount()
    {
      lock (ClientsLock)
      {
        return Clients.Count;
      }
    }

    public void Distribute(Message message, string publisherId, bool includePublisher)
    {
      var clients = GetClients();

      if (Log.IsDebugEnabled)
        Log.Debug("Subscription contains " + clients.Count + " clients.");

      // distribute the message to all subscribed clients
      foreach (var cachedInterestedClient in clients)
      {
        // With includePublisher false, the client whose id equals publisherId does not get its own
        // message.
        if (!includePublisher && cachedInterestedClient.Identity.ClientId == publisherId)
          continue;

        if (Log.IsDebugEnabled)
          Log.Debug("Distributing to client " + cachedInterestedClient.Identity.ClientId + ".");

        cachedInterestedClient.AddMessage(message);
      }
    }
  }
}
