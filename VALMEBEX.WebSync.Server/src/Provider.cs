using System;
using System.Linq;
using VALMEBEX.Server.Logger;
using VALMEBEX.WebSync.Server.Configuration;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// A Provider implements a queuing capability for WebSync that allows the server to scale
	/// horizontally (scale out).  Both sticky and non-sticky provider classes are available to
	/// implement specialized behaviour required to support particular queuing mechanisms.
	/// </summary>
	public abstract class Provider
	{
		/// <summary>
		/// Starts the provider.
		/// </summary>
		internal abstract void _Startup();
		/// <summary>
		/// Shuts down the provider.
		/// </summary>
		internal abstract void _Shutdown();
		/// <summary>
		/// Called on each server when a client connects to this server.
		/// </summary>
		internal abstract bool _ConnectClient(Guid domainKey, out Guid clientId, out Guid sessionId);
		/// <summary>
		/// Called on the client's server when a list of records has been bound to a client.
		/// </summary>
		internal abstract bool _BindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records);
		/// <summary>
		/// Called on the client's server when a list of records has been unbound from a client.
		/// </summary>
		internal abstract bool _UnbindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records);
		/// <summary>
		/// Called on the client's server when a list of channels has been subscribed to by a client.
		/// </summary>
		internal abstract bool _SubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag);
		/// <summary>
		/// Called on the client's server when a list of channels has been unsubscribed to by a client.
		/// </summary>
		internal abstract bool _UnsubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag);
		/// <summary>
		/// Called on the client's server when a client disconnects.
		/// </summary>
		internal abstract bool _DisconnectClient(Guid clientId, Guid sessionId, Guid domainKey);
		/// <summary>
		/// Called on each server to remove idle disconnected and dead clients.
		/// </summary>
		internal abstract ClientReference[] _DisconnectIdleClients(int allowedInactivity);
		/// <summary>
		/// Called on the server that received a published message from a client.
		/// </summary>
		internal abstract bool _PublishMessage(Message message, Guid domainKey);
		/// <summary>
		/// Called on the server that received a notified message from the server.
		/// </summary>
		internal abstract bool _NotifyMessage(Message message, Guid domainKey);
		/// <summary>
		/// Called on each server to pick-up publishing and subscribing requests for the list of clients.
		/// </summary>
		internal abstract ClientMessages _PickUpMessages(ClientReference[] clients);
		/// <summary>
		/// Called on each server to remove publish/subscribe requests for the specified client.
		/// </summary>
		internal abstract void _RemovePickedUpMessages(Guid clientId, Guid domainKey);
		/// <summary>
		/// Called on each server to re-add publish/subscribe requests for the specified client.
		/// </summary>
		internal abstract void _ReaddPickedUpMessages(Guid clientId, Guid domainKey);
		/// <summary>
		/// Authorizes a client request based on the client's session ID.
		/// </summary>
		/// <param name="clientId">The client ID of the authorization request.</param>
		/// <param name="sessionId">The ID of the session that should be authorized.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="bindings">The bound records associated with the client; or null if authorization failed.</param>
		/// <param name="subscriptions">The subscribed channels of the client; or null if authorization failed.</param>
		/// <returns>True if authorized; false if unauthorized.</returns>
		internal abstract bool _AuthorizeClientRequest(Guid clientId, Guid sessionId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions);
		/// <summary>
		/// Authorizes a client request without comparing session IDs.
		/// </summary>
		/// <param name="clientId">The client ID of the authorization request.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="bindings">Returns the bound records associated with the client or null if the client does not exist.</param>
		/// <param name="subscriptions">Returns the subscribed channels of the client of null if the client does not exist.</param>
		/// <returns>True if authorized; false if unauthorized.</returns>
		internal abstract bool _AuthorizeClientRequest(Guid clientId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions);
		/// <summary>
		/// Authorizes a server request based on a client ID.
		/// </summary>
		/// <param name="clientId">The ID of a client whose session ID should be retrieved.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <param name="sessionId">Returns the session ID of the specified client ID or null if the client ID does not exist.</param>
		/// <param name="bindings">Returns the bound records associated with the client or null if the client does not exist.</param>
		/// <param name="subscriptions">Returns the subscribed channels of the client of null if the client does not exist.</param>
		/// <returns>True if authorized; false if unauthorized.</returns>
		internal abstract bool _AuthorizeServerRequest(Guid clientId, Guid domainKey, out Guid? sessionId, out Bindings bindings, out Subscriptions subscriptions);
		/// <summary>
		/// Gets the specified client's information.
		/// </summary>
		/// <param name="clientId">The client ID.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The specified client's information.</returns>
		internal abstract ClientReference _GetClient(Guid clientId, bool local, Guid domainKey);
		/// <summary>
		/// Gets the number of connected clients.
		/// </summary>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The number of connected clients.</returns>
		internal abstract int _GetClientCount(bool local, Guid domainKey);
		/// <summary>
		/// Gets the number of connected clients that have subscribed to the specified channel.
		/// </summary>
		/// <param name="channel">The name of the channel.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The number of connected clients that have subscribed to the specified channel.</returns>
		internal abstract int _GetSubscribedClientCount(string channel, bool local, Guid domainKey);
		/// <summary>
		/// Gets the number of connected clients that have the specified record bound to them.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The number of connected clients that have the specified record bound to them.</returns>
		internal abstract int _GetBoundClientCount(Record record, bool local, Guid domainKey);
		/// <summary>
		/// Gets the client IDs of all the connected clients.
		/// </summary>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The client IDs of all the connected clients.</returns>
		internal abstract Guid[] _GetClientIds(bool local, Guid domainKey);
		/// <summary>
		/// Gets the details of all the connected clients.
		/// </summary>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The details of all the connected clients.</returns>
		internal abstract ClientReference[] _GetClients(bool local, Guid domainKey);
		/// <summary>
		/// Gets the IDs of the connected clients that have subscribed to the specified channel.
		/// </summary>
		/// <param name="channel">The name of the channel.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The IDs of the connected clients that have subscribed to the specified channel.</returns>
		internal abstract Guid[] _GetSubscribedClientIds(string channel, bool local, Guid domainKey);
		/// <summary>
		/// Gets the details of the connected clients that have subscribed to the specified channel.
		/// </summary>
		/// <param name="channel">The name of the channel.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The details of the connected clients that have subscribed to the specified channel.</returns>
		internal abstract ClientReference[] _GetSubscribedClients(string channel, bool local, Guid domainKey);
		/// <summary>
		/// Gets the IDs of the connected clients that have the specified record bound to them.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The IDs of the connected clients that have the specified record bound to them.</returns>
		internal abstract Guid[] _GetBoundClientIds(Record record, bool local, Guid domainKey);
		/// <summary>
		/// Gets the details of the connected clients that have the specified record bound to them.
		/// </summary>
		/// <param name="record">The record.</param>
		/// <param name="local">True to return only the local clients; false to return all clients.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The details of the connected clients that have the specified record bound to them.</returns>
		internal abstract ClientReference[] _GetBoundClients(Record record, bool local, Guid domainKey);
		/// <summary>
		/// Gets the set of channels the client is currently subscribed to.
		/// </summary>
		/// <param name="clientId">The ID of the client whose list of subscribed channels should be retrieved.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The set of channels the client is currently subscribed to.</returns>
		internal abstract Subscriptions _GetSubscriptions(Guid clientId, Guid domainKey);
		/// <summary>
		/// Gets the set of records the client is currently bound to.
		/// </summary>
		/// <param name="clientId">The ID of the client whose list of bound records should be retrieved.</param>
		/// <param name="domainKey">The security key of the client's domain.</param>
		/// <returns>The set of records the client is currently bound to.</returns>
		internal abstract Bindings _GetBindings(Guid clientId, Guid domainKey);

		/// <summary>
		/// The monitor that signals application shutdown.
		/// </summary>
		private ShutdownMonitor ShutdownMonitor;

		/// <summary>
		/// Starts the provider.
		/// </summary>
		internal void StartupInternal()
		{
			// Startup errors are logged and passed on, so a provider that failed to start is never
			// handed to the request manager with IdleThread or WaitThreads left null.
			Log.Info("Starting up provider.");
			try
			{
				// The shutdown hook is attached before _Startup runs, so a later application
				// shutdown still reaches ShutdownInternal even when a subclass's startup throws
				// partway through.
				ShutdownMonitor = new ShutdownMonitor();
				ShutdownMonitor.OnShutdown += ShutdownInternal;
				_Startup();
				IdleThread = new IdleThread(this);
				// ThreadsPerCPU times the processor count can be zero when ThreadsPerCPU is zero,
				// so at least one wait thread is forced. QueueWaitRequest relies on the array
				// length matching WaitThreadCount.
				if (WaitThreadCount < 1) WaitThreadCount = 1;
				WaitThreads = new WaitThread[WaitThreadCount];
				for (var i = 0; i < WaitThreads.Length; i++)
				{
					WaitThreads[i] = new WaitThread(this);
				}
			}
			catch (Exception e)
			{
				Log.Error("Could not start up provider.", e);
				throw;
			}
		}
		/// <summary>
		/// The list of wait threads.
		/// </summary>
		internal WaitThread[] WaitThreads { get; private set; }
		/// <summary>
		/// The idle thread.
		/// </summary>
		internal IdleThread IdleThread { get; private set; }

		/// <summary>
		/// Shuts down the provider.
		/// </summary>
		internal void ShutdownInternal()
		{
			// The idle thread stops first, so no idle sweep runs against a provider whose store is
			// being shut down by _Shutdown.
			Log.Info("Shutting down provider.");
			try
			{
				if (IdleThread != null) IdleThread.Shutdown();
				if (WaitThreads != null)
				{
					for (var i = 0; i < WaitThreads.Length; i++)
					{
						// Volatile providers pass true here, so the wait threads can treat their
						// pending clients as gone, matching the forced disconnects raised in
						// StickyProvider._Shutdown.
						WaitThreads[i].Shutdown(!PersistsClients());
					}
				}
				_Shutdown();
				// This unhooks the handler so a second shutdown signal does not run the sequence
				// again. It is skipped if any earlier step throws, because everything sits in one
				// try block.
				ShutdownMonitor.OnShutdown -= ShutdownInternal;
			}
			catch (Exception e)
			{
				Log.Error("Could not shut down provider.", e);
			}
		}

		#region Threads
		/// <summary>
		/// Queues a new wait request to one of the available wait threads.
		/// </summary>
		/// <param name="waitRequest">The new wait request.</param>
		internal void QueueWaitRequest(WaitRequest waitRequest)
		{
			// With a single wait thread the counter is never touched, and every request goes to
			// index 0.
			var threadIndex = 0;
			if (WaitThreadCount > 1)
			{
				// Round-robin counter. When the last index (count - 1) has just been used, it is
				// reset to -1 so the increment below yields 0 again, which keeps the int from
				// growing toward overflow. With 4 threads the index goes 0,1,2,3,0.
				System.Threading.Interlocked.CompareExchange(ref WaitThreadIndex, -1, (WaitThreadCount - 1));
				// The modulo keeps the index in range even if two threads race past the reset. For
				// example, a value of 4 with 4 threads maps to 0. Such a counter is never reset
				// again and in time wraps to negative, so it is taken as unsigned.
				threadIndex = (int)((uint)System.Threading.Interlocked.Increment(ref WaitThreadIndex) % (uint)WaitThreadCount);
			}
			WaitThreads[threadIndex].QueueRequest(waitRequest);
		}
		#endregion

		#region Internal
		/// <summary>
		/// Starts at -1 so the first Interlocked.Increment returns 0 and the first request goes to
		/// thread 0.
		/// </summary>
		private int WaitThreadIndex = -1;
		/// <summary>
		/// This is read once per instance from the current configuration when the provider is
		/// constructed; StartupInternal may raise it to 1.
		/// </summary>
		private int WaitThreadCount = VALMEBEX.Server.BaseConfig<Config, ServerConfig>.Current.Server.ThreadsPerCPU * Environment.ProcessorCount;
		#endregion

		#region Public
		/// <summary>
		/// Whether clients are persisted by this provider or should be treated as volatile.
		/// If clients are volatile a forced disconnect will be sent on shutdown.  Always
		/// return true for non-sticky providers.
		/// </summary>
		/// <returns>True if clients should be persisted; false if clients should be treated as volatile.</returns>
		public virtual bool PersistsClients()
		{
			return true;
		}

		/// <summary>
		/// Generates a new Guid that is still random but takes advantage of database indexing by being sequential.
		/// This method should be used when storing client IDs to ensure they can be quickly indexed in a database.
		/// </summary>
		/// <returns>A comb Guid the combines a random Guid with a timestamp to generate a sequential Guid.</returns>
		public static Guid NewComb()
		{
			// The random Guid supplies the uniqueness. The last 6 bytes are then overwritten with
			// a timestamp so that IDs created later sort after earlier ones in SQL Server's Guid
			// ordering, which compares those trailing bytes first.
			var guidArray = Guid.NewGuid().ToByteArray();
			var baseDate = new DateTime(1900, 1, 1);
			var now = DateTime.UtcNow;
			// Whole days since 1 January 1900. Only the low 2 bytes are kept below, so this part
			// wraps every 65536 days.
			var days = new TimeSpan(now.Ticks - baseDate.Ticks);
			var msecs = now.TimeOfDay;
			var daysArray = BitConverter.GetBytes(days.Days);
			// Time of day in units of about 3.333 ms, roughly 1/300 s. At 12:00:00 this is
			// 43,200,000 ms / 3.333333, about 12,960,001.
			var msecsArray = BitConverter.GetBytes((long)(msecs.TotalMilliseconds / 3.333333));
			// BitConverter gives little-endian bytes on the usual platforms. Reversing them puts
			// the most significant byte first, so the copied bytes sort in time order.
			Array.Reverse(daysArray);
			Array.Reverse(msecsArray);
			// The low 2 bytes of the day count go into bytes 10 and 11 of the Guid.
			Array.Copy(daysArray, daysArray.Length - 2, guidArray, guidArray.Length - 6, 2);
			// The low 4 bytes of the time-of-day count go into bytes 12 to 15, after the day
			// bytes.
			Array.Copy(msecsArray, msecsArray.Length - 4, guidArray, guidArray.Length - 4, 4);
			return new Guid(guidArray);
		}
		#endregion
	}
}
