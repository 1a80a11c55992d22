using System;
using System.Collections.Generic;
using VALMEBEX.Server.Logger;
using VALMEBEX.WebSync.Server.Configuration;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// A sticky provider class is used when clients remain with the same server once established.
	/// This class controls part of the factory mechanism that creates the cache and heartbeat thread.
	/// </summary>
	public abstract class StickyProvider : Provider
	{
		/// <summary>
		/// Starts the provider.
		/// </summary>
		public abstract void Startup();
		/// <summary>
		/// Shuts down the provider.
		/// </summary>
		public abstract void Shutdown();
		/// <summary>
		/// Registers the server in the persistance queue so that other can identify it and send messages to it.
		/// If the queue provider is non-persistant this method does not need implementation.
		/// </summary>
		/// <param name="serverId">The ID of the server being registered.</param>
		/// <param name="serverName">The name of the server being registered.</param>
		public abstract void Register(Guid serverId, string serverName);
		/// <summary>
		/// Heartbeats the server to ensure it remains active.  If not implemented, remote servers won't know
		/// this server is still active and worry that messages have been lost when they don't arrive.
		/// </summary>
		/// <param name="serverId">The ID of the server being heartbeat.</param>
		/// <param name="serverName">The name of the server being heartbeat.</param>
		public abstract void Heartbeat(Guid serverId, string serverName);
		/// <summary>
		/// Stores the client's ID on this server.  Null or empty ID if unable to connect.
		/// </summary>
		/// <param name="clientId">The client's ID.</param>
		/// <param name="sessionId">The client's mirror session ID.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="serverId">The ID of the server receiving the connecting client.</param>
		public abstract void StoreClient(Guid clientId, Guid sessionId, Guid domainKey, Guid serverId);
		/// <summary>
		/// Removes the client's ID from the list and logs the disconnected client for manual removal.
		/// </summary>
		/// <param name="clientId">The client's ID.</param>
		/// <param name="sessionId">The client's mirror session ID.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		public abstract void StoreDisconnectedClient(Guid clientId, Guid sessionId, Guid domainKey);
		/// <summary>
		/// Called to remove all clients that have disconnected on this or another server.
		/// </summary>
		/// <param name="clients">The list of clients on this server that need to be checked; to minimize locking on the client removal, only the clients in this list should be removed.</param>
		/// <param name="allowedServerInactivity">The allowed inactivity in milliseconds for the servers; typicially 2-3x the heartbeat interval.</param>
		/// <returns>The list of dead clients removed.</returns>
		public abstract ClientReference[] StoreIdleDisconnectedClients(ClientReference[] clients, int allowedServerInactivity);
		/// <summary>
		/// Stores the client's set of bound records to the client's persisted record when the client updates
		/// his or her bindings using WebSync's bindings API.
		/// </summary>
		/// <param name="clientId">The client's ID.</param>
		/// <param name="sessionId">The client's mirror session ID.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="records">The bound records.</param>
		public abstract void StoreBoundRecords(Guid clientId, Guid sessionId, Guid domainKey, Record[] records);
		/// <summary>
		/// Stores the client's set of unbound records to the client's persisted record when the client updates
		/// his or her bindings using WebSync's bindings API.
		/// </summary>
		/// <param name="clientId">The client's ID.</param>
		/// <param name="sessionId">The client's mirror session ID.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="records">The unbound records.</param>
		public abstract void StoreUnboundRecords(Guid clientId, Guid sessionId, Guid domainKey, Record[] records);
		/// <summary>
		/// Stores the client's set of subscribed channels to the client's persisted record when the client updates
		/// his or her subscriptions using WebSync's subscriptions API.
		/// </summary>
		/// <param name="clientId">The client's ID.</param>
		/// <param name="sessionId">The client's mirror session ID.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="channels">The subscribed channels.</param>
		/// <param name="tag">The items to identify the message.</param>
		public abstract void StoreSubscribedChannels(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag);
		/// <summary>
		/// Stores the client's set of unsubscribed channels to the client's persisted record when the client updates
		/// his or her subscriptions using WebSync's subscriptions API.
		/// </summary>
		/// <param name="clientId">The client's ID.</param>
		/// <param name="sessionId">The client's mirror session ID.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="channels">The unsubscribed channels.</param>
		/// <param name="tag">The items to identify the message.</param>
		public abstract void StoreUnsubscribedChannels(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag);
		/// <summary>
		/// Publishes a message to a queue or message store that is shared between all servers.
		/// </summary>
		/// <param name="message">The message to publish.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		public abstract bool PublishMessage(Message message, Guid domainKey);
		/// <summary>
		/// Called for each server to be notified with the message.
		/// For push providers, all servers are notified if the client is not bound to the message.
		/// For notify providers, all server notifications are notified with all channels.
		/// </summary>
		/// <param name="message">The message to notify.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		public abstract bool NotifyMessage(Message message, Guid domainKey);
		/// <summary>
		/// Gets the global state of a particular client identified by ClientId.
		/// </summary>
		/// <param name="clientId">The ID of the client whose details should be retrieved.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The client details of null.</returns>
		public abstract ClientReference GetGlobalClient(Guid clientId, Guid domainKey);
		/// <summary>
		/// Gets the number of connected clients on all servers.
		/// </summary>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The number of connected clients.</returns>
		public abstract int GetGlobalClientCount(Guid domainKey);
		/// <summary>
		/// Gets the number of connected clients on all servers that have subscribed to the specified channel.
		/// </summary>
		/// <param name="channel">The name of the channel.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The number of subscribed clients.</returns>
		public abstract int GetGlobalSubscribedClientCount(string channel, Guid domainKey);
		/// <summary>
		/// Gets the number of connected clients on all servers that have the specified record bound to them.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The number of bound clients.</returns>
		public abstract int GetGlobalBoundClientCount(Record record, Guid domainKey);
		/// <summary>
		/// Gets the client IDs of all the connected clients on all servers.
		/// </summary>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The client IDs of all the connected clients.</returns>
		public abstract Guid[] GetGlobalClientIds(Guid domainKey);
		/// <summary>
		/// Gets the details of all the connected clients on all servers.
		/// </summary>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The details of all the connected clients.</returns>
		public abstract ClientReference[] GetGlobalClients(Guid domainKey);
		/// <summary>
		/// Gets the IDs of the connected clients on all servers that have subscribed to the specified channel.
		/// </summary>
		/// <param name="channel">The name of the channel.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The IDs of the connected clients that have subscribed to the specified channel.</returns>
		public abstract Guid[] GetGlobalSubscribedClientIds(string channel, Guid domainKey);
		/// <summary>
		/// Gets the details of the connected clients on all servers that have subscribed to the specified channel.
		/// </summary>
		/// <param name="channel">The name of the channel.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The details of the connected clients that have subscribed to the specified channel.</returns>
		public abstract ClientReference[] GetGlobalSubscribedClients(string channel, Guid domainKey);
		/// <summary>
		/// Gets the IDs of the connected clients on all servers that have the specified record bound to them.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The IDs of the connected clients that have the specified record bound to them.</returns>
		public abstract Guid[] GetGlobalBoundClientIds(Record record, Guid domainKey);
		/// <summary>
		/// Gets the details of the connected clients on all servers that have the specified record bound to them.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The details of the connected clients that have the specified record bound to them.</returns>
		public abstract ClientReference[] GetGlobalBoundClients(Record record, Guid domainKey);
		/// <summary>
		/// Gets the set of channels the client is currently subscribed to.
		/// </summary>
		/// <param name="clientId">The ID of the client whose list of subscribed channels should be retrieved.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The set of channels the client is currently subscribed to.</returns>
		public abstract Subscriptions GetSubscriptions(Guid clientId, Guid domainKey);
		/// <summary>
		/// Gets the set of records the client is currently bound to.
		/// </summary>
		/// <param name="clientId">The ID of the client whose list of bound records should be retrieved.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The set of records the client is currently bound to.</returns>
		public abstract Bindings GetBindings(Guid clientId, Guid domainKey);
		/// <summary>
		/// Gets the ID of the server currently running.
		/// </summary>
		public Guid ServerId { get; private set; }
		/// <summary>
		/// Gets the name of the server currently running.
		/// </summary>
		public string ServerName { get; private set; }
		/// <summary>
		/// Gets the cache used for quickly retrieving records about clients and for maintaining them locally.
		/// </summary>
		internal Cache Cache { get; private set; }
		/// <summary>
		/// The object used to allow only one initialization of client support within Provider.cs (ie, for sticky providers).
		/// </summary>
		private object ClientSupportLock = new object();
		/// <summary>
		/// The interval at which the keep alive thread will run.
		/// </summary>
		private int HeartbeatInterval = VALMEBEX.Server.BaseConfig<Config, ServerConfig>.Current.Server.HeartbeatInterval;
		/// <summary>
		/// Whether the client support has been initialized.
		/// </summary>
		private volatile bool ClientSupportInitialized;
		/// <summary>
		/// Gets the heartbeat thread.
		/// </summary>
		internal HeartbeatThread HeartbeatThread { get; private set; }
		private void InitializeClientSupport()
		{
			HeartbeatThread = new HeartbeatThread(this);
		}

		internal override void _Startup()
		{
			// A fresh ServerId is created on every startup, so a restarted process registers as a
			// new server and is not taken for the previous run.
			ServerId = Guid.NewGuid();
			ServerName = Environment.MachineName;
			// The machine name is capped at 32 characters. The hyphen plus 32 hex characters
			// appended below keep ServerName at no more than 65 characters and unique per run.
			if (ServerName.Length > 32) ServerName = ServerName.Substring(0, 32);
			ServerName += "-" + Guid.NewGuid().ToString().Replace("-", "");
			Log.Info("Creating cache.");
			// The cache must exist before the subclass Startup runs, because that subclass code
			// may deliver messages through Cache, for example via DistributeMessage.
			Cache = new Cache();
			Startup();
		}

		internal override void _Shutdown()
		{
			// The heartbeat is stopped first, so other servers stop seeing this server as alive
			// before its clients are removed.
			if (HeartbeatThread != null) HeartbeatThread.Shutdown();
			if (!PersistsClients())
			{
				// Volatile providers lose their clients on shutdown, so each local client receives
				// a forced disconnect before being dropped from the cache. Persistent providers
				// keep the clients for reconnection.
				var clients = Cache.GetClients();
				foreach (var client in clients)
				{
					RequestManager.RaiseForcedDisconnect(new WebSyncClientReference(client), EventSource.Server);
				}
				Cache.RemoveClients(clients);
			}
			Shutdown();
		}

		internal void _Register()
		{
			Register(ServerId, ServerName);
		}

		internal void _Heartbeat()
		{
			Heartbeat(ServerId, ServerName);
		}

		internal override bool _ConnectClient(Guid domainKey, out Guid clientId, out Guid sessionId)
		{
			// Double-checked lock so the heartbeat thread is created only once, on the first
			// client connect rather than at startup. ClientSupportInitialized is volatile so the
			// unlocked read sees the flag once it is set.
			if (!ClientSupportInitialized)
			{
				lock (ClientSupportLock)
				{
					if (!ClientSupportInitialized)
					{
						try
						{
							InitializeClientSupport();
							// The flag is set only when initialization succeeds, so a failed
							// heartbeat thread is retried on the next connect.
							ClientSupportInitialized = true;
						}
						catch (Exception e)
						{
							Log.Error("Could not initialize sticky client support.", e);
						}
					}
				}
			}
			// NewComb gives sequential client IDs that index well in a store. The session ID stays
			// fully random because it is what authorizes the client's later requests.
			clientId = NewComb();
			sessionId = Guid.NewGuid();
			try
			{
                StoreClient(clientId, sessionId, domainKey, ServerId);
			}
			catch (Exception e)
			{
				Log.Error("Could not store client.", e);
				return false;
			}
			// The client is cached only after the shared store accepts it, so a store failure
			// leaves no local-only client behind.
			Cache.AddClient(clientId, sessionId, domainKey);
			return true;
		}

		internal override bool _DisconnectClient(Guid clientId, Guid sessionId, Guid domainKey)
		{
			try
			{
                StoreDisconnectedClient(clientId, sessionId, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not store disconnected client.", e);
				return false;
			}
			// The cache entry is removed only after the store records the disconnect. On failure
			// the client stays cached, so a later idle sweep can retry.
			Cache.RemoveClient(clientId, domainKey);
			return true;
		}

		internal override ClientReference[] _DisconnectIdleClients(int allowedInactivity)
		{
			var knownIdleRefs = new List<ClientReference>(Cache.GetIdledClients(allowedInactivity));
			if (knownIdleRefs.Count > 0) Log.InfoFormat("Removing {0} idling client(s).", knownIdleRefs.Count.ToString());
			ClientReference[] persistedRefs;
			try
			{
				// The server inactivity window is twice the heartbeat interval, so one missed
				// heartbeat does not mark a live server's clients as dead.
				persistedRefs = StoreIdleDisconnectedClients(knownIdleRefs.ToArray(), (2 * HeartbeatInterval));
			}
			catch (Exception e)
			{
				Log.Error("Could not store idle-disconnected clients.", e);
				// On a store failure the known idle clients stay in the cache, and the next sweep
				// offers them to the store again.
				return new ClientReference[0];
			}
			if (knownIdleRefs.Count > 0) Cache.RemoveClients(knownIdleRefs.ToArray());
			if (persistedRefs.Length > 0)
			{
				Log.InfoFormat("Removing {0} dead client(s).", persistedRefs.Length.ToString());
				// The result combines locally idle clients with dead clients reported by the
				// store, for example from servers that stopped heartbeating. Those store-reported
				// clients were never in this cache, so they are not removed from it.
				knownIdleRefs.AddRange(persistedRefs);
			}
			return knownIdleRefs.ToArray();
		}

		internal override bool _BindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
		{
			// Bind, unbind, subscribe and unsubscribe all update the cache first and return false
			// only when the cache rejects the change. A later store failure is just logged, so the
			// cache can get ahead of the shared store.
			var result = Cache.BindClient(clientId, domainKey, records);
			if (!result) return false;
			try
			{
				StoreBoundRecords(clientId, sessionId, domainKey, records);
			}
			catch (Exception e)
			{
				Log.Error("Could not store bound records.", e);
			}
			return true;
		}

		internal override bool _UnbindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
		{
			// Values are cleared before unbinding, because only the record keys are needed to
			// remove a binding. This changes the caller's Record objects in place.
			foreach (var record in records) record.ValueJson = null;
			var result = Cache.UnbindClient(clientId, domainKey, records);
			if (!result) return false;
			try
			{
				StoreUnboundRecords(clientId, sessionId, domainKey, records);
			}
			catch (Exception e)
			{
				Log.Error("Could not store unbound records.", e);
			}
			return true;
		}

		internal override bool _SubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag)
		{
			var result = Cache.SubscribeClient(clientId, domainKey, channels, tag);
			if (!result) return false;
			try
			{
				StoreSubscribedChannels(clientId, sessionId, domainKey, channels, tag);
			}
			catch (Exception e)
			{
				Log.Error("Could not store subscribed channels.", e);
			}
			return true;
		}

		internal override bool _UnsubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag)
		{
			var result = Cache.UnsubscribeClient(clientId, domainKey, channels, tag);
			if (!result) return false;
			try
			{
				StoreUnsubscribedChannels(clientId, sessionId, domainKey, channels, tag);
			}
			catch (Exception e)
			{
				Log.Error("Could not store unsubscribed channels.", e);
			}
			return true;
		}

		internal override bool _PublishMessage(Message message, Guid domainKey)
		{
			try
			{
			    return PublishMessage(message, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not publish message.", e);
			}
			return false;
		}

		internal override bool _NotifyMessage(Message message, Guid domainKey)
		{
			try
			{
			    return NotifyMessage(message, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not notify message.", e);
			}
			return false;
		}

		/// <summary>
		/// Pick-up and the remove or re-add that follows it work only on the local cache, never on
		/// the shared store.
		/// </summary>
		internal override ClientMessages _PickUpMessages(ClientReference[] clients)
		{
			return Cache.PickUpMessages(clients);
		}

		internal override void _RemovePickedUpMessages(Guid clientId, Guid domainKey)
		{
			Cache.RemovePickedUpMessages(clientId, domainKey);
		}

		internal override void _ReaddPickedUpMessages(Guid clientId, Guid domainKey)
		{
			Cache.ReaddPickedUpMessages(clientId, domainKey);
		}

		/// <summary>
		/// Authorization is answered from the local cache alone, so it succeeds only for clients
		/// connected to this server.
		/// </summary>
		internal override bool _AuthorizeClientRequest(Guid clientId, Guid sessionId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions)
		{
			return Cache.AuthorizeClientRequest(clientId, sessionId, domainKey, out bindings, out subscriptions);
		}

		internal override bool _AuthorizeClientRequest(Guid clientId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions)
		{
			return Cache.AuthorizeClientRequest(clientId, domainKey, out bindings, out subscriptions);
		}

		internal override bool _AuthorizeServerRequest(Guid clientId, Guid domainKey, out Guid? sessionId, out Bindings bindings, out Subscriptions subscriptions)
		{
			return Cache.AuthorizeServerRequest(clientId, domainKey, out sessionId, out bindings, out subscriptions);
		}

		internal override ClientReference _GetClient(Guid clientId, bool local, Guid domainKey)
		{
			// Local queries read the cache. Global queries go to the store, and a store failure
			// returns null, 0 or an empty array instead of throwing, so callers cannot tell a
			// failure from an empty result.
			if (local)
			{
				return Cache.GetClient(clientId, domainKey);
			}
			try
			{
				return GetGlobalClient(clientId, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global client.", e);
			}
			return null;
		}

		internal override int _GetClientCount(bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetClientCount(domainKey);
			}
			try
			{
			    return GetGlobalClientCount(domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global client count.", e);
			}
			return 0;
		}

		internal override int _GetSubscribedClientCount(string channel, bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetSubscribedClientCount(channel, domainKey);
			}
			try
			{
			    return GetGlobalSubscribedClientCount(channel, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global subscribed client count.", e);
			}
			return 0;
		}

		internal override int _GetBoundClientCount(Record record, bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetBoundClientCount(record, domainKey);
			}
			try
			{
			    return GetGlobalBoundClientCount(record, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global bound client count.", e);
			}
			return 0;
		}

		internal override Guid[] _GetClientIds(bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetClientIds(domainKey);
			}
			try
			{
			    return GetGlobalClientIds(domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global client IDs.", e);
			}
			return new Guid[0];
		}

		internal override ClientReference[] _GetClients(bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetClients(domainKey);
			}
			try
			{
			    return GetGlobalClients(domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global clients.", e);
			}
			return new ClientReference[0];
		}

		internal override Guid[] _GetSubscribedClientIds(string channel, bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetSubscribedClientIds(channel, domainKey);
			}
			try
			{
			    return GetGlobalSubscribedClientIds(channel, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global subscribed client IDs.", e);
			}
			return new Guid[0];
		}

		internal override ClientReference[] _GetSubscribedClients(string channel, bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetSubscribedClients(channel, domainKey);
			}
			try
			{
			    return GetGlobalSubscribedClients(channel, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global subscribed clients.", e);
			}
			return new ClientReference[0];
		}

		internal override Guid[] _GetBoundClientIds(Record record, bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetBoundClientIds(record, domainKey);
			}
			try
			{
			    return GetGlobalBoundClientIds(record, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global bound client IDs.", e);
			}
			return new Guid[0];
		}

		internal override ClientReference[] _GetBoundClients(Record record, bool local, Guid domainKey)
		{
			if (local)
			{
				return Cache.GetBoundClients(record, domainKey);
			}
			try
			{
			    return GetGlobalBoundClients(record, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get global bound client IDs.", e);
			}
			return new ClientReference[0];
		}

		internal override Subscriptions _GetSubscriptions(Guid clientId, Guid domainKey)
		{
			// Clients cached on this server are answered locally. Clients on other servers fall
			// back to the shared store, and a failure there returns an empty set.
			if (Cache.ClientExists(clientId, domainKey))
			{
				return Cache.GetSubscriptions(clientId, domainKey);
			}
			try
			{
			    return GetSubscriptions(clientId, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get subscribed channels.", e);
			}
			return new Subscriptions();
		}

		internal override Bindings _GetBindings(Guid clientId, Guid domainKey)
		{
			if (Cache.ClientExists(clientId, domainKey))
			{
				return Cache.GetBindings(clientId, domainKey);
			}
			try
			{
			    return GetBindings(clientId, domainKey);
			}
			catch (Exception e)
			{
				Log.Error("Could not get bound records.", e);
			}
			return new Bindings();
		}
	}
}
