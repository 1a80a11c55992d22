namespace VALMEBEX.WebSync.Server {
	using System;
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// The caching class that handles client, channel subscription and record binding caching.
	/// </summary>
	/// <typeparam name="L">The locking object type used for concurrency.</typeparam>
	[Serializable]
	public abstract class CacheBase<L> {

		// Protected Fields
		/// <summary>
		/// The clients accessor.
		/// </summary>
		protected readonly ICacheAccessor<CachedClient, Guid, L> Clients;
		/// <summary>
		/// The bindings accessor.
		/// </summary>
		protected readonly ICacheAccessor<CachedBinding, string, L> Bindings;
		/// <summary>
		/// The bindings with value accessor.
		/// </summary>
		protected readonly ICacheAccessor<CachedBinding, string, L> BindingsWithValue;
		/// <summary>
		/// The subscriptions accessor.
		/// </summary>
		protected readonly ICacheAccessor<CachedSubscription, string, L> Subscriptions;

		// Abstract Methods
		/// <summary>
		/// Checks if the client has idled based on the allowed input.
		/// </summary>
		/// <param name="lastActivity">The index of the last client activity.</param>
		/// <param name="allowedInactivity">The allowed inactivity.</param>
		/// <returns>True if idled.</returns>
		protected abstract bool HasIdled(int lastActivity, int allowedInactivity);
		/// <summary>
		/// Gets the current timestamp from the cache implementation.
		/// </summary>
		/// <returns>The index value.</returns>
		protected abstract int GetCurrentTimestamp();

		/// <summary>
		/// Initializes a new instance of the <see cref="CacheBase&lt;L&gt;" /> class.
		/// </summary>
		/// <param name="clients">The clients accessor.</param>
		/// <param name="bindings">The bindings accessor.</param>
		/// <param name="bindingsWithValue">The bindings with value accessor.</param>
		/// <param name="subscriptions">The subscriptions accessor.</param>
		public CacheBase(ICacheAccessor<CachedClient, Guid, L> clients, ICacheAccessor<CachedBinding, string, L> bindings, ICacheAccessor<CachedBinding, string, L> bindingsWithValue, ICacheAccessor<CachedSubscription, string, L> subscriptions) {
			this.Clients = clients;
			this.Bindings = bindings;
			this.BindingsWithValue = bindingsWithValue;
			this.Subscriptions = subscriptions;
		}

		/// <summary>
		/// Adds the client to the cache.
		/// </summary>
		/// <param name="clientId">The id of the client to add.</param>
		/// <param name="sessionId">The session id to track index.</param>
		/// <param name="domainKey">The domain the client is connecting on.</param>
		/// <returns>True if success.</returns>
		public bool AddClient(Guid clientId, Guid sessionId, Guid domainKey) {
			// The existence check and the insert are two separate calls, so a client added between
			// them is caught only if Insert itself refuses a duplicate key.
			if(this.Clients.Select(clientId, domainKey) != null) {
				return false;
			}
			return this.Clients.Insert(clientId, domainKey, new CachedClient(clientId, sessionId, domainKey, this.GetCurrentTimestamp()));
		}

		/// <summary>
		/// Binds the client to the records.
		/// </summary>
		/// <param name="clientId">The id of the client to bind.</param>
		/// <param name="domainKey">The domain the client is bound on.</param>
		/// <param name="records">The records to bind the client to.</param>
		/// <returns>True if the client exists and the records are bound to the client.</returns>
		public bool BindClient(Guid clientId, Guid domainKey, Record[] records) {
			L clientLock;
			CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return false;
			}
			// The client record is updated before the reverse indexes, so a failure part way
			// leaves the client knowing bindings that the indexes lack.
			foreach(Record record in records) {
				client.Bind(record);
			}
			this.Clients.Update(clientId, domainKey, client, clientLock);
			foreach(Record record in records) {
				// Bindings
				while(true) {
					L bindingLock;
					CachedBinding binding = this.Bindings.Select(record.Key, domainKey, out bindingLock);
					if(binding == null) {
						binding = new CachedBinding(record.Key, domainKey);
						binding.Add(clientId);
						if(this.Bindings.Insert(record.Key, domainKey, binding)) {
							break;
						}
						Thread.Sleep(0);
						continue;
					}
					binding.Add(clientId);
					this.Bindings.Update(record.Key, domainKey, binding, bindingLock);
					break;
				}
				// Bindings With Value
				while(true) {
					L bindingWithValueLock;
					string json = record.ToJson();
					CachedBinding bindingWithValue = this.BindingsWithValue.Select(json, domainKey, out bindingWithValueLock);
					if(bindingWithValue == null) {
						bindingWithValue = new CachedBinding(json, domainKey);
						bindingWithValue.Add(clientId);
						if(this.BindingsWithValue.Insert(json, domainKey, bindingWithValue)) {
							break;
						}
						Thread.Sleep(0);
						continue;
					}
					bindingWithValue.Add(clientId);
					this.BindingsWithValue.Update(json, domainKey, bindingWithValue, bindingWithValueLock);
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Unbinds the client from the records.
		/// </summary>
		/// <param name="clientId">The id of the client to unbind.</param>
		/// <param name="domainKey">The domain the client is unbinding on.</param>
		/// <param name="records">The records to unbind the client from.</param>
		/// <returns>True if the client exists and the records are unbound from the client.</returns>
		public bool UnbindClient(Guid clientId, Guid domainKey, Record[] records) {
			L clientLock;
			CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return false;
			}
			foreach(Record record in records) {
				client.Unbind(record);
			}
			this.Clients.Update(clientId, domainKey, client, clientLock);
			foreach(Record record in records) {
				// Bindings
				L bindingLock;
				CachedBinding binding = this.Bindings.Select(record.Key, domainKey, out bindingLock);
				// An index entry left with no clients is deleted instead of updated, so empty
				// bindings do not build up in the cache.
				if(binding != null) {
					binding.Remove(clientId);
					if(binding.GetClientIdCount() > 0) {
						this.Bindings.Update(record.Key, domainKey, binding, bindingLock);
					} else {
						this.Bindings.Delete(record.Key, domainKey, binding, bindingLock);
					}
				}
				// Bindings With Value
				L bindingWithValueLock;
				string json = record.ToJson();
				CachedBinding bindingWithValue = this.BindingsWithValue.Select(json, domainKey, out bindingWithValueLock);
				if(bindingWithValue != null) {
					bindingWithValue.Remove(clientId);
					if(bindingWithValue.GetClientIdCount() > 0) {
						this.BindingsWithValue.Update(json, domainKey, bindingWithValue, bindingWithValueLock);
					} else {
						this.BindingsWithValue.Delete(json, domainKey, bindingWithValue, bindingWithValueLock);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Subscribes the client to the channels.
		/// </summary>
		/// <param name="clientId">The id of the client to subscribe.</param>
		/// <param name="domainKey">The domain the client is subscribing on.</param>
		/// <param name="channels">The channels to subscribe the client to.</param>
		/// <param name="tag">The tag describing the subscription.</param>
		/// <returns>True if the client exists and the channels are subscribed to the client.</returns>
		public bool SubscribeClient(Guid clientId, Guid domainKey, string[] channels, string tag) {
			L clientLock;
			CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return false;
			}
			foreach(string channel in channels) {
				client.Subscribe(channel, tag);
			}
			this.Clients.Update(clientId, domainKey, client, clientLock);
			foreach(string channel in channels) {
				while(true) {
					L subscriptionLock;
					CachedSubscription subscription = this.Subscriptions.Select(channel, domainKey, out subscriptionLock);
					if(subscription == null) {
						subscription = new CachedSubscription(channel, domainKey);
						subscription.Add(clientId);
						if(this.Subscriptions.Insert(channel, domainKey, subscription)) {
							break;
						}
						Thread.Sleep(0);
						continue;
					}
					subscription.Add(clientId);
					this.Subscriptions.Update(channel, domainKey, subscription, subscriptionLock);
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Unsubscribes the client from the channels.
		/// </summary>
		/// <param name="clientId">The id of the client to unsubscribe.</param>
		/// <param name="domainKey">The domain the client is unsubscribing on.</param>
		/// <param name="channels">The channels to unsubscribe the client from.</param>
		/// <param name="tag">The tag describing the unsubscription.</param>
		/// <returns>True if the client exists and the channels are unsubscribed from the client.</returns>
		public bool UnsubscribeClient(Guid clientId, Guid domainKey, string[] channels, string tag) {
			L clientLock;
			CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return false;
			}
			foreach(string channel in channels) {
				client.Unsubscribe(channel, tag);
			}
			this.Clients.Update(clientId, domainKey, client, clientLock);
			// A channel is dropped from the index only if the client holds no other tag on it,
			// since one channel can carry several tagged subscriptions.
			foreach(string channel in channels) {
				if(!client.IsSubscribed(channel)) {
					L subscriptionLock;
					CachedSubscription subscription = this.Subscriptions.Select(channel, domainKey, out subscriptionLock);
					if(subscription != null) {
						subscription.Remove(clientId);
						if(subscription.GetClientIdCount() > 0) {
							this.Subscriptions.Update(channel, domainKey, subscription, subscriptionLock);
						} else {
							this.Subscriptions.Delete(channel, domainKey, subscription, subscriptionLock);
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Removes the client from the cache.
		/// </summary>
		/// <param name="clientId">The id of the client to remove.</param>
		/// <param name="domainKey">The domain the client is connected on.</param>
		/// <returns>True if the client exists and is removed.</returns>
		public bool RemoveClient(Guid clientId, Guid domainKey) {
			// Selected without a lock; each index entry is locked one at a time while the client
			// is unlinked, and the client entry goes last.
			CachedClient client = this.Clients.Select(clientId, domainKey);
			if(client == null) {
				return false;
			}
			foreach(Subscription subscription in client.GetSubscriptions()) {
				L subscriptionLock;
				CachedSubscription cachedSubscription = this.Subscriptions.Select(subscription.Channel, domainKey, out subscriptionLock);
				if(cachedSubscription != null) {
					// Entries emptied here are deleted rather than updated, as on unsubscribe, so no
					// index entry with zero clients remains after removal.
					cachedSubscription.Remove(clientId);
					if(cachedSubscription.GetClientIdCount() > 0) {
						this.Subscriptions.Update(subscription.Channel, domainKey, cachedSubscription, subscriptionLock);
					} else {
						this.Subscriptions.Delete(subscription.Channel, domainKey, cachedSubscription, subscriptionLock);
					}
				}
			}
			foreach(Record record in client.GetBindings()) {
				L bindingLock;
				CachedBinding binding = this.Bindings.Select(record.Key, domainKey, out bindingLock);
				// The value-keyed binding is only visited when the key-only binding exists.
				if(binding != null) {
					binding.Remove(clientId);
					if(binding.GetClientIdCount() > 0) {
						this.Bindings.Update(record.Key, domainKey, binding, bindingLock);
					} else {
						this.Bindings.Delete(record.Key, domainKey, binding, bindingLock);
					}
					// Bindings With Value
					L bindingWithValueLock;
					string json = record.ToJson();
					CachedBinding bindingWithValue = this.BindingsWithValue.Select(json, domainKey, out bindingWithValueLock);
					if(bindingWithValue != null) {
						bindingWithValue.Remove(clientId);
						if(bindingWithValue.GetClientIdCount() > 0) {
							this.BindingsWithValue.Update(json, domainKey, bindingWithValue, bindingWithValueLock);
						} else {
							this.BindingsWithValue.Delete(json, domainKey, bindingWithValue, bindingWithValueLock);
						}
					}
				}
			}
			return this.Clients.Delete(clientId, domainKey, client);
		}

		/// <summary>
		/// Removes clients from the cache.
		/// </summary>
		/// <param name="clients">The clients to remove.</param>
		public void RemoveClients(ClientReference[] clients) {
			foreach(ClientReference client in clients) {
				this.RemoveClient(client.ClientId, client.DomainKey);
			}
		}

		/// <summary>
		/// Gets the current clients connected.
		/// </summary>
		/// <returns>All the current clients.</returns>
		public ClientReference[] GetClients() {
			// Each domain is read separately, so the totals are not a single snapshot when clients
			// connect or leave during the call.
			Guid[] domainKeys = Clients.GetDomainKeys();
			List<ClientReference> clients = new List<ClientReference>();
			foreach(Guid domainKey in domainKeys) {
				CachedClient[] cachedClients = this.Clients.Select(domainKey);
				foreach(CachedClient cachedClient in cachedClients) {
					clients.Add(new ClientReference(cachedClient));
				}
			}
			return clients.ToArray();
		}

		/// <summary>
		/// Gets the total number of clients in the cache.
		/// </summary>
		/// <returns>The number of clients in the cache.</returns>
		public int GetClientCount() {
			Guid[] domainKeys = Clients.GetDomainKeys();
			int count = 0;
			foreach(Guid domainKey in domainKeys) {
				count += this.Clients.Select(domainKey).Length;
			}
			return count;
		}

		/// <summary>
		/// Gets the total number of clients in each domain in the cache.
		/// </summary>
		/// <returns>The number of clients in each domain in the cache.</returns>
		public Dictionary<Guid, int> GetClientCounts() {
			Guid[] domainKeys = Clients.GetDomainKeys();
			Dictionary<Guid, int> counts = new Dictionary<Guid, int>();
			foreach(Guid domainKey in domainKeys) {
				counts[domainKey] = this.Clients.Select(domainKey).Length;
			}
			return counts;
		}

		/// <summary>
		/// Gets all idled clients.
		/// </summary>
		/// <param name="allowedInactivity">The allowed inactivity.</param>
		/// <returns>All clients that have idled.</returns>
		public ClientReference[] GetIdledClients(int allowedInactivity) {
			// All clients are collected first and tested afterwards, so the idle check takes no
			// locks and the result can be stale.
			Guid[] domainKeys = Clients.GetDomainKeys();
			List<CachedClient> clients = new List<CachedClient>();
			foreach(Guid domainKey in domainKeys) {
				clients.AddRange(this.Clients.Select(domainKey));
			}
			List<ClientReference> toRemove = new List<ClientReference>();
			foreach(CachedClient client in clients) {
				int lastActivity = client.GetLastActivity();
				if(this.HasIdled(lastActivity, allowedInactivity)) {
					toRemove.Add(new ClientReference(client));
				}
			}
			return toRemove.ToArray();
		}

		/// <summary>
		/// Authorizes a client request.
		/// </summary>
		/// <param name="clientId">The id of the requested client.</param>
		/// <param name="sessionId">The required session id to verify the client.</param>
		/// <param name="domainKey">The domain the request is coming in on.</param>
		/// <param name="bindings">The bindings if the client is found.</param>
		/// <param name="subscriptions">The subscriptions if the client is found.</param>
		/// <returns>True if the client is found and authorized.</returns>
		public bool AuthorizeClientRequest(Guid clientId, Guid sessionId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions) {
			bindings = null;
			subscriptions = null;
			CachedClient client;
			// A cheap unlocked read checks the client first; the lock is taken only to refresh the
			// activity stamp on a request that has passed.
			client = this.Clients.Select(clientId, domainKey);
			if(client == null || client.DomainKey != domainKey || client.SessionId != sessionId) {
				return false;
			}
			bindings = client.GetBindings();
			subscriptions = client.GetSubscriptions();
			L clientLock;
			// The client is read again under lock because it may have been removed since the first
			// read; the bindings returned come from the first read.
			client = this.Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return false;
			}
			client.SetLastActivity(this.GetCurrentTimestamp());
			this.Clients.Update(clientId, domainKey, client, clientLock);
			return true;
		}

		/// <summary>
		/// Authorizes a client request.
		/// </summary>
		/// <param name="clientId">The id of the requested client.</param>
		/// <param name="domainKey">The domain the request is coming in on.</param>
		/// <param name="bindings">The bindings if the client is found.</param>
		/// <param name="subscriptions">The subscriptions if the client is found.</param>
		/// <returns>True if the client is found and authorized.</returns>
		public bool AuthorizeClientRequest(Guid clientId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions) {
			CachedClient client = this.Clients.Select(clientId, domainKey);
			if(client == null || client.DomainKey != domainKey) {
				bindings = null;
				subscriptions = null;
				return false;
			}
			bindings = client.GetBindings();
			subscriptions = client.GetSubscriptions();
			L clientLock;
			client = this.Clients.Select(clientId, domainKey, out clientLock);
			// The out values are already set here, so a false result can still carry bindings and
			// subscriptions.
			if(client == null) {
				return false;
			}
			client.SetLastActivity(this.GetCurrentTimestamp());
			this.Clients.Update(clientId, domainKey, client, clientLock);
			return true;
		}

		/// <summary>
		/// Authorizes a server request.
		/// </summary>
		/// <param name="clientId">The id of the requested client.</param>
		/// <param name="domainKey">The domain the request is coming in on.</param>
		/// <param name="sessionId">The session id of the client if the client is found.</param>
		/// <param name="bindings">The bindings if the client is found.</param>
		/// <param name="subscriptions">The subscriptions if the client is found.</param>
		/// <returns>True if the client is found and authorized.</returns>
		public bool AuthorizeServerRequest(Guid clientId, Guid domainKey, out Guid? sessionId, out Bindings bindings, out Subscriptions subscriptions) {
			CachedClient client;
			// No session check and no activity refresh, so server requests never keep a client
			// from idling.
			client = this.Clients.Select(clientId, domainKey);
			if(client == null || client.DomainKey != domainKey) {
				sessionId = null;
				bindings = null;
				subscriptions = null;
				return false;
			}
			sessionId = client.SessionId;
			bindings = client.GetBindings();
			subscriptions = client.GetSubscriptions();
			return true;
		}

		/// <summary>
		/// Distributes the message to the cache.
		/// </summary>
		/// <param name="message">The message to distribute.</param>
		/// <param name="domainKey">The domain the message is distributing on.</param>
		/// <returns>True if success.</returns>
		public bool DistributeMessage(Message message, Guid domainKey) {
			// A notify goes straight to one client and ignores the channel; when that client is
			// missing the call returns false.
			if(message.NotifyClientId != null) {
				Guid clientId = message.NotifyClientId.Value;
				L clientLock;
				CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
				if(client == null) {
					return false;
				}
				client.AddMessage(message);
				this.Clients.Update(clientId, domainKey, client, clientLock);
			}
			else {
				CachedSubscription subscription = this.Subscriptions.Select(message.Channel, domainKey);
				// Publishing to a channel that has no subscribers counts as success.
				if(subscription == null) {
					return true;
				}
				List<Guid> clientIds = subscription.GetClientIds();
				foreach(Guid clientId in clientIds) {
					L clientLock;
					CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
					if(client != null) {
						client.AddMessage(message);
						this.Clients.Update(clientId, domainKey, client, clientLock);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Picks up all messages for the clients.
		/// </summary>
		/// <param name="clients">The clients to pick up messages for.</param>
		/// <returns>The messages for each client.</returns>
		public ClientMessages PickUpMessages(ClientReference[] clients) {
			ClientMessages clientMessages = new ClientMessages();
			int l = clients.Length;
			for(int i = 0; i < l; i++) {
				Guid clientId = clients[i].ClientId;
				Guid domainKey = clients[i].DomainKey;
				// The unlocked check skips clients with no messages without locking them; those
				// clients map to null and missing clients are left out.
				CachedClient client = Clients.Select(clientId, domainKey);
				if(client != null) {
					if(client.HasMessages) {
						L clientLock;
						client = Clients.Select(clientId, domainKey, out clientLock);
						if(client != null) {
							// Picked-up messages stay held by the client until
							// RemovePickedUpMessages confirms them or ReaddPickedUpMessages puts
							// them back.
							clientMessages.Add(clientId, client.PickUpMessages());
							Clients.Update(clientId, domainKey, client, clientLock);
						}
					} else {
						clientMessages.Add(clientId, null);
					}
				}
			}
			return clientMessages;
		}

		/// <summary>
		/// Removes the just picked up messages for the client.
		/// </summary>
		/// <param name="clientId">The id of the client to remove messages for.</param>
		/// <param name="domainKey">The domain the client is connecting on.</param>
		public void RemovePickedUpMessages(Guid clientId, Guid domainKey) {
			L clientLock;
			CachedClient client = Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return;
			}
			client.RemovePickedUpMessages();
			Clients.Update(clientId, domainKey, client, clientLock);
		}

		/// <summary>
		/// Readds the just picked up messages for the client.
		/// </summary>
		/// <param name="clientId">The id of the client to readd messages for.</param>
		/// <param name="domainKey">The domain the client is connecting on.</param>
		public void ReaddPickedUpMessages(Guid clientId, Guid domainKey) {
			L clientLock;
			CachedClient client = this.Clients.Select(clientId, domainKey, out clientLock);
			if(client == null) {
				return;
			}
			client.ReaddPickedUpMessages();
			this.Clients.Update(clientId, domainKey, client, clientLock);
		}

		/// <summary>
		/// Gets the specified client.
		/// </summary>
		/// <param name="clientId">The client id to get.</param>
		/// <param name="domainKey">The domain the client is connecting on.</param>
		/// <returns>The client.</returns>
		public ClientReference GetClient(Guid clientId, Guid domainKey) {
			CachedClient client = this.Clients.Select(clientId, domainKey);
			if(client == null) {
				return null;
			}
			return new ClientReference(client);
		}

		/// <summary>
		/// Gets the total number of clients in the cache in the specified domain.
		/// </summary>
		/// <param name="domainKey">The domain the clients are connecting on.</param>
		/// <returns>The number of clients in the specified domain.</returns>
		public int GetClientCount(Guid domainKey) {
			return this.Clients.Select(domainKey).Length;
		}

		/// <summary>
		/// Gets the number of clients subscribed to the channel.
		/// </summary>
		/// <param name="channel">The channel the clients are subscribed to.</param>
		/// <param name="domainKey">The domain the subscriptions are on.</param>
		/// <returns>The number of clients.</returns>
		public int GetSubscribedClientCount(string channel, Guid domainKey) {
			CachedSubscription subscription = this.Subscriptions.Select(channel, domainKey);
			if(subscription == null) {
				return 0;
			}
			return subscription.GetClientIdCount();
		}
		
		/// <summary>
		/// Gets the number of clients that bound to the record.
		/// </summary>
		/// <param name="record">The record to check.</param>
		/// <param name="domainKey">The domain the bindings are on.</param>
		/// <returns>The number of clients.</returns>
		public int GetBoundClientCount(Record record, Guid domainKey) {
			CachedBinding binding;
			// A record with no value is looked up by key alone; otherwise the exact key and value
			// JSON must match.
			if(record.ValueJson == null)
				binding = Bindings.Select(record.Key, domainKey);
			else
				binding = BindingsWithValue.Select(record.ToJson(), domainKey);
			if(binding == null) {
				return 0;
			}
			return binding.GetClientIdCount();
		}

		/// <summary>
		/// Gets the available clients in the cache in the specified domain.
		/// </summary>
		/// <param name="domainKey">The domain the clients are connecting on.</param>
		/// <returns>The clients.</returns>
		public Guid[] GetClientIds(Guid domainKey) {
			CachedClient[] clients = Clients.Select(domainKey);
			Guid[] ids = new Guid[clients.Length];
			for(int i = 0; i < clients.Length; i++) {
				CachedClient client = clients[i];
				ids[i] = client.ClientId;
			}
			return ids;
		}

		/// <summary>
		/// Gets the available clients in the cache in the specified domain.
		/// </summary>
		/// <param name="domainKey">The domain the clients are connecting on.</param>
		/// <returns>The clients.</returns>
		public ClientReference[] GetClients(Guid domainKey) {
			CachedClient[] cClients = Clients.Select(domainKey);
			ClientReference[] clients = new ClientReference[cClients.Length];
			for(int i = 0; i < cClients.Length; i++) {
				CachedClient client = cClients[i];
				clients[i] = new ClientReference(client);
			}
			return clients;
		}

		/// <summary>
		/// Gets the clients subscribed to the channel.
		/// </summary>
		/// <param name="channel">The channel the clients are subscribed to.</param>
		/// <param name="domainKey">The domain the subscriptions are on.</param>
		/// <returns>The clients.</returns>
		public Guid[] GetSubscribedClientIds(string channel, Guid domainKey) {
			CachedSubscription subscription = Subscriptions.Select(channel, domainKey);
			if(subscription == null) {
				return new Guid[0];
			}
			return subscription.GetClientIds().ToArray();
		}

		/// <summary>
		/// Gets the clients subscribed to the channel.
		/// </summary>
		/// <param name="channel">The channel the clients are subscribed to.</param>
		/// <param name="domainKey">The domain the subscriptions are on.</param>
		/// <returns>The clients.</returns>
		public ClientReference[] GetSubscribedClients(string channel, Guid domainKey) {
			CachedSubscription subscription = Subscriptions.Select(channel, domainKey);
			if(subscription == null) {
				return new ClientReference[0];
			}
			List<Guid> clientIds = subscription.GetClientIds();
			return ClientIdsToClientReferences(clientIds.ToArray(), domainKey);
		}

		/// <summary>
		/// Gets the clients bound to the record.
		/// </summary>
		/// <param name="record">The record to check.</param>
		/// <param name="domainKey">The domain the bindings are on.</param>
		/// <returns>The clients.</returns>
		public Guid[] GetBoundClientIds(Record record, Guid domainKey) {
			CachedBinding binding;
			if(record.ValueJson == null)
				binding = Bindings.Select(record.Key, domainKey);
			else
				binding = BindingsWithValue.Select(record.ToJson(), domainKey);
			if(binding == null) {
				return new Guid[0];
			}
			return binding.GetClientIds().ToArray();
		}

		/// <summary>
		/// Gets the clients bound to the record.
		/// </summary>
		/// <param name="record">The record to check.</param>
		/// <param name="domainKey">The domain the bindings are on.</param>
		/// <returns>The clients.</returns>
		public ClientReference[] GetBoundClients(Record record, Guid domainKey) {
			CachedBinding binding;
			if(record.ValueJson == null)
				binding = Bindings.Select(record.Key, domainKey);
			else
				binding = BindingsWithValue.Select(record.ToJson(), domainKey);
			if(binding == null) {
				return new ClientReference[0];
			}
			List<Guid> clientIds = binding.GetClientIds();
			return ClientIdsToClientReferences(clientIds.ToArray(), domainKey);
		}

		/// <summary>
		/// Gets the subscriptions for the specified client.
		/// </summary>
		/// <param name="clientId">The client to get subscriptions for.</param>
		/// <param name="domainKey">The domain the client is subscribed to.</param>
		/// <returns>The subscriptions.</returns>
		public Subscriptions GetSubscriptions(Guid clientId, Guid domainKey) {
			CachedClient client = this.Clients.Select(clientId, domainKey);
			if(client == null) {
				return new Subscriptions();
			}
			return client.GetSubscriptions();
		}

		/// <summary>
		/// Gets the bindings for the specified client.
		/// </summary>
		/// <param name="clientId">The client to get bindings for.</param>
		/// <param name="domainKey">The domain the client is bound to.</param>
		/// <returns>The bindings.</returns>
		public Bindings GetBindings(Guid clientId, Guid domainKey) {
			CachedClient client = this.Clients.Select(clientId, domainKey);
			if(client == null) {
				return new Bindings();
			}
			return client.GetBindings();
		}

		/// <summary>
		/// Clients.Select may return null for these ids; that case gives an empty array.
		/// </summary>
		private ClientReference[] ClientIdsToClientReferences(Guid[] clientIds, Guid domainKey) {
			CachedClient[] clients = this.Clients.Select(clientIds, domainKey);
			if(clients == null) {
				return new ClientReference[0];
			}
			ClientReference[] clientReferences = new ClientReference[clients.Length];
			for(int i = 0; i < clients.Length; i++) {
				CachedClient client = clients[i];
				clientReferences[i] = new ClientReference(client);
			}
			return clientReferences;
		}

	}

}
