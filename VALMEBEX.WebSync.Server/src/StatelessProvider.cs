using System;
using System.Linq;
using System.Web;
using VALMEBEX.WebSync.Server.Configuration;
using VALMEBEX.WebSync.Server.Schema;
using VALMEBEX.Server.Logger;

namespace VALMEBEX.WebSync.Server
{
  /// <summary>
  /// Represents the base class for all WebSync stateless system providers.
  /// </summary>
  public abstract class StatelessProvider : Provider
  {
    /// <summary>
    /// Called when a the system provider is starting up.
    /// </summary>
    public abstract void Startup();
    /// <summary>
    /// Called when a the system provider is shutting down.
    /// </summary>
    public abstract void Shutdown();
    /// <summary>
    /// Connects a client to this WebSync instance.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>True if the client could be connected, false otherwise.</returns>
    public abstract bool ConnectClient(Guid clientId, Guid sessionId, Guid domainKey);
    /// <summary>
    /// Binds records to this client, to all other clients on this WebSync instance. 
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="records">The records to bind.</param>
    /// <returns>True if the client could be bound, false otherwise.</returns>
    public abstract bool BindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records);
    /// <summary>
    /// Unbinds records from this client, from all other clients on this WebSync instance.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="records">The records to unbind.</param>
    /// <returns>True if the client could be unbound, false otherwise.</returns>
    public abstract bool UnbindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records);
    /// <summary>
    /// Subscribes a client onto one or more channels with an option to tag.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="channels">The channels to subscribe the client on.</param>
    /// <param name="tag">The subscription tag to associate with this subscription.</param>
    /// <returns>True if the client could be subscribed, false otherwise.</returns>
    public abstract bool SubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, String[] channels, String tag);
    /// <summary>
    /// Unsubscribes a client from one or more channels with an option to specify a tag.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="channels">The channels to unsubscribe the client from. The list can be empty to unsubscribe from all channels.</param>
    /// <param name="tag">Channels that were subscribed with this tag will be removed.</param>
    /// <returns>True if the client could be unsubscribed, false otherwise.</returns>
    public abstract bool UnsubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, String[] channels, String tag);
    /// <summary>
    /// Disconnects a client.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>True if the client could be disconnected, false otherwise.</returns>
    public abstract bool DisconnectClient(Guid clientId, Guid sessionId, Guid domainKey);
    /// <summary>
    /// Disconnects all clients that have been idle longer than the specified allowed inactivity.
    /// </summary>
    /// <param name="allowedInactivity">The allowed client inactivity in seconds.</param>
    /// <returns>The disconnected clients.</returns>
    public abstract ClientReference[] DisconnectIdleClients(Int32 allowedInactivity);
    /// <summary>
    /// Collects messages for all connected clients.
    /// </summary>
    /// <param name="clients">The client to pick up messages for.</param>
    /// <returns>The picked up messages.</returns>
    public abstract ClientMessages PickUpMessages(ClientReference[] clients);
    /// <summary>
    /// Publishes a message to all subscribed clients on this WebSync instance. The
    /// message specifies what channel(s) to publish on using the BayeuxChannel property.
    /// </summary>
    /// <param name="message">The message to publish.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>True if the message could be published, false otherwise.</returns>
    public abstract Boolean PublishMessage(Message message, Guid domainKey);
    /// <summary>
    /// Notifies a message to all subscribed clients on this WebSync instance. The
    /// message specifies what channel(s) to publish on using the BayeuxChannel property.
    /// </summary>
    /// <param name="message">The message to publish.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>True if the message could be published, false otherwise.</returns>
    public abstract Boolean NotifyMessage(Message message, Guid domainKey);
    /// <summary>
    /// Removes all messages for the specified client.
    /// </summary>
    /// <param name="clientId">The ID of the client, whose picked up messages will be removed.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    public abstract void RemovePickedUpMessages(Guid clientId, Guid domainKey);
    /// <summary>
    /// Re-adds all messages for the specified client.
    /// </summary>
    /// <param name="clientId">The ID of the client, whose picked up messages will be re-added.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    public abstract void ReaddPickedUpMessages(Guid clientId, Guid domainKey);
    /// <summary>
    /// Authorizes whether the specified client has rights to modify.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="sessionId">The unique client session ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="bindings">The accepted resulting bindings.</param>
    /// <param name="subscriptions">The accepted resulting subscriptions.</param>
    /// <returns>True if the request is authorized, false otherwise.</returns>
    public abstract Boolean AuthorizeClientRequest(Guid clientId, Guid sessionId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions);
    /// <summary>
    /// Authorizes whether the specified client has rights to modify.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="bindings">The accepted resulting bindings.</param>
    /// <param name="subscriptions">The accepted resulting subscriptions.</param>
    /// <returns>True if the request is authorized, false otherwise.</returns>
    public abstract Boolean AuthorizeClientRequest(Guid clientId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions);
    /// <summary>
    /// Authorizes whether the specified client and creates a custom session for this client. If null
    /// is returned as the session ID, WebSync will create a default session.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <param name="sessionId">The session ID to use for this client.</param>
    /// <param name="bindings">The accepted resulting bindings.</param>
    /// <param name="subscriptions">The accepted resulting subscriptions.</param>
    /// <returns>True if the request is authorized, false otherwise.</returns>
    public abstract Boolean AuthorizeServerRequest(Guid clientId, Guid domainKey, out Guid? sessionId, out Bindings bindings, out Subscriptions subscriptions);
    /// <summary>
    /// Gets the specified client. Null if no client exists.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The client.</returns>
    public abstract ClientReference GetClient(Guid clientId, Guid domainKey);
    /// <summary>
    /// Gets the client count for this domain.
    /// </summary>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding client count.</returns>
    public abstract Int32 GetClientCount(Guid domainKey);
    /// <summary>
    /// Gets the count of subscribed clients for a given channel.
    /// </summary>
    /// <param name="channel">The fully qualified channel.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding subscribed client count.</returns>
    public abstract Int32 GetSubscribedClientCount(String channel, Guid domainKey);
    /// <summary>
    /// Gets the count of bound clients for a record.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding bound client count.</returns>
    public abstract Int32 GetBoundClientCount(Record record, Guid domainKey);
    /// <summary>
    /// Gets an array of client IDs.
    /// </summary>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding client IDs.</returns>
    public abstract Guid[] GetClientIds(Guid domainKey);
    /// <summary>
    /// Gets an array of clients.
    /// </summary>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding clients.</returns>
    public abstract ClientReference[] GetClients(Guid domainKey);
    /// <summary>
    /// Gets an array of client IDs subscribed to the specified channel.
    /// </summary>
    /// <param name="channel">The fully qualified channel.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding client IDs.</returns>
    public abstract Guid[] GetSubscribedClientIds(String channel, Guid domainKey);
    /// <summary>
    /// Gets an array of clients subscribed to the specified channel.
    /// </summary>
    /// <param name="channel">The fully qualified channel.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding clients.</returns>
    public abstract ClientReference[] GetSubscribedClients(String channel, Guid domainKey);
    /// <summary>
    /// Gets an array of client IDs that are bound to the specified record.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding client IDs.</returns>
    public abstract Guid[] GetBoundClientIds(Record record, Guid domainKey);
    /// <summary>
    /// Gets an array of clients that are bound to the specified record.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The corresponding clients.</returns>
    public abstract ClientReference[] GetBoundClients(Record record, Guid domainKey);
      /// <summary>
    /// Gets all channels the specified client is subscribed to.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The subscribed channels of the client.</returns>
    public abstract Subscriptions GetSubscriptions(Guid clientId, Guid domainKey);
    /// <summary>
    /// Gets all records the specified client is bound to.
    /// </summary>
    /// <param name="clientId">The unique client ID.</param>
    /// <param name="domainKey">The unique domain key for this WebSync server instance.</param>
    /// <returns>The bound records of the client.</returns>
    public abstract Bindings GetBindings(Guid clientId, Guid domainKey);

    /// <summary>
    /// Every wrapper below runs the abstract member inside try/catch and logs any exception instead
    /// of rethrowing, so a failing provider never takes down the caller; callers must treat the
    /// fallback return value as the only signal of failure.
    /// </summary>
    internal override void _Startup()
    {
      try
      {
        Startup();
      }
      catch (Exception ex)
      {
        // Startup failure is logged and swallowed, so the server keeps running with a provider
        // that may not be ready; later calls then fail through their own wrappers.
        Log.Error("Could not start up stateless provider.", ex);
      }
    }
    /// <summary>
    /// Like startup, a failing shutdown is logged only, so the rest of the shutdown sequence still
    /// runs.
    /// </summary>
    internal override void _Shutdown()
    {
      try
      {
        Shutdown();
      }
      catch (Exception ex)
      {
        Log.Error("Could not shut down stateless provider.", ex);
      }
    }
    /// <summary>
    /// The IDs are generated here rather than by the provider, so every implementation receives
    /// both values and only reports success or failure.
    /// </summary>
    internal override Boolean _ConnectClient(Guid domainKey, out Guid clientId, out Guid sessionId)
    {
      // The client ID comes from Provider.NewComb while the session ID is a plain random Guid; the
      // two are generated independently.
      clientId = Provider.NewComb();
      // The out parameters are assigned before the try, so the caller gets both IDs even when
      // connecting fails and false is returned.
      sessionId = Guid.NewGuid();
      try
      {
        // A false result from the provider and a thrown exception both end at the same false
        // return below.
        if (ConnectClient(clientId, sessionId, domainKey))
          return true;
      }
      catch (Exception ex)
      {
        Log.Error("Could not connect client.", ex);
      }
      return false;
    }
    /// <summary>
    /// Returns the provider's own answer when it does not throw, and false when it does.
    /// </summary>
    internal override Boolean _BindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
    {
      try
      {
        return this.BindClient(clientId, sessionId, domainKey, records);
      }
      catch (Exception ex)
      {
        Log.Error("Could not bind client.", ex);
      }
      return false;
    }
    /// <summary>
    /// The records are altered in place before the call, so the caller's array no longer holds
    /// values after unbinding, whether or not the provider succeeds.
    /// </summary>
    internal override Boolean _UnbindClient(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
    {
      // Unbinding passes no values on to the provider, only the records with their values cleared;
      // a null records array throws here, outside the try, and is not caught.
      foreach (var record in records)
        record.ValueJson = null;

      try
      {
        return this.UnbindClient(clientId, sessionId, domainKey, records);
      }
      catch (Exception ex)
      {
        Log.Error("Could not unbind client.", ex);
      }
      return false;
    }
    /// <summary>
    /// A tag is passed through unchanged; its handling is left to the provider.
    /// </summary>
    internal override Boolean _SubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, String[] channels, String tag)
    {
      try
      {
        return this.SubscribeClient(clientId, sessionId, domainKey, channels, tag);
      }
      catch (Exception ex)
      {
        Log.Error("Could not subscribe client.", ex);
      }
      return false;
    }
    /// <summary>
    /// Per the parameter notes, an empty channel list means every channel, so passing an empty
    /// array is not a no-op.
    /// </summary>
    internal override Boolean _UnsubscribeClient(Guid clientId, Guid sessionId, Guid domainKey, String[] channels, String tag)
    {
      try
      {
        return this.UnsubscribeClient(clientId, sessionId, domainKey, channels, tag);
      }
      catch (Exception ex)
      {
        Log.Error("Could not unsubscribe client.", ex);
      }
      return false;
    }
    internal override Boolean _DisconnectClient(Guid clientId, Guid sessionId, Guid domainKey)
    {
      try
      {
        return this.DisconnectClient(clientId, sessionId, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not disconnect client.", ex);
      }
      return false;
    }
    /// <summary>
    /// Returns null on failure, not an empty array, so callers must check for null before
    /// iterating.
    /// </summary>
    internal override ClientReference[] _DisconnectIdleClients(Int32 allowedInactivity)
    {
      try
      {
        return this.DisconnectIdleClients(allowedInactivity);
      }
      catch (Exception ex)
      {
        Log.Error("Could not disconnect idle clients.", ex);
      }
      // Null here means the sweep failed, which differs from an empty array meaning no client was
      // idle.
      return null;
    }
    /// <summary>
    /// Null on failure, as with idle disconnects, so a failed pickup cannot be told apart from a
    /// provider that returns null.
    /// </summary>
    internal override ClientMessages _PickUpMessages(ClientReference[] clients)
    {
      try
      {
        return PickUpMessages(clients);
      }
      catch (Exception ex)
      {
        Log.Error("Could not pick up messages.", ex);
      }
      return null;
    }
    internal override Boolean _PublishMessage(Message message, Guid domainKey)
    {
      try
      {
        return PublishMessage(message, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not publish.", ex);
      }
      return false;
    }
    internal override Boolean _NotifyMessage(Message message, Guid domainKey)
    {
      try
      {
        return NotifyMessage(message, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not notify.", ex);
      }
      return false;
    }
    /// <summary>
    /// Failure is only logged, so the caller cannot tell whether the messages were actually
    /// removed.
    /// </summary>
    internal override void _RemovePickedUpMessages(Guid clientId, Guid domainKey)
    {
      try
      {
        RemovePickedUpMessages(clientId, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not remove picked up messages.", ex);
      }
    }
    /// <summary>
    /// Exceptions are swallowed, so a failed re-add leaves no trace for the caller beyond the log
    /// entry.
    /// </summary>
    internal override void _ReaddPickedUpMessages(Guid clientId, Guid domainKey)
    {
      try
      {
        ReaddPickedUpMessages(clientId, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not re-add picked up messages.", ex);
      }
    }
    /// <summary>
    /// The out parameters are only set on the catch path below, since a successful provider call
    /// must already have assigned them.
    /// </summary>
    internal override Boolean _AuthorizeClientRequest(Guid clientId, Guid sessionId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions)
    {
      try
      {
        return AuthorizeClientRequest(clientId, sessionId, domainKey, out bindings, out subscriptions);
      }
      catch (Exception ex)
      {
        Log.Error("Could not authorize client request.", ex);
      }
      // C# requires every out parameter to be assigned before returning, so a failed authorization
      // hands back nulls with false.
      bindings = null;
      subscriptions = null;
      return false;
    }
    internal override Boolean _AuthorizeClientRequest(Guid clientId, Guid domainKey, out Bindings bindings, out Subscriptions subscriptions)
    {
      try
      {
        return AuthorizeClientRequest(clientId, domainKey, out bindings, out subscriptions);
      }
      catch (Exception ex)
      {
        Log.Error("Could not authorize client request.", ex);
      }
      bindings = null;
      subscriptions = null;
      return false;
    }
    /// <summary>
    /// A null session ID on success asks the server to create a default session, and a null session
    /// ID with false means the provider threw.
    /// </summary>
    internal override Boolean _AuthorizeServerRequest(Guid clientId, Guid domainKey, out Guid? sessionId, out Bindings bindings, out Subscriptions subscriptions)
    {
      try
      {
        return AuthorizeServerRequest(clientId, domainKey, out sessionId, out bindings, out subscriptions);
      }
      catch (Exception ex)
      {
        Log.Error("Could not authorize server request.", ex);
      }
      sessionId = null;
      bindings = null;
      subscriptions = null;
      return false;
    }
    /// <summary>
    /// The local flag is accepted but not passed on, because this provider works across all
    /// instances at once; every wrapper below that takes local ignores it in the same way.
    /// </summary>
    internal override ClientReference _GetClient(Guid clientId, Boolean local, Guid domainKey)
    {
      try
      {
        return GetClient(clientId, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get client.", ex);
      }
      // Null has the same meaning as "no client exists", so a lookup that failed cannot be told
      // apart from an unknown client.
      return null;
    }
    /// <summary>
    /// Count failures return 0, so a failure reads the same as an empty domain.
    /// </summary>
    internal override Int32 _GetClientCount(Boolean local, Guid domainKey)
    {
      try
      {
        return GetClientCount(domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get client count.", ex);
      }
      return 0;
    }
    internal override Int32 _GetSubscribedClientCount(String channel, Boolean local, Guid domainKey)
    {
      try
      {
        return GetSubscribedClientCount(channel, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get subscribed client count.", ex);
      }
      return 0;
    }
    internal override Int32 _GetBoundClientCount(Record record, Boolean local, Guid domainKey)
    {
      try
      {
        return GetBoundClientCount(record, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get bound client count.", ex);
      }
      return 0;
    }
    /// <summary>
    /// List getters fall back to empty arrays rather than null, so callers can iterate the result
    /// without a null check.
    /// </summary>
    internal override Guid[] _GetClientIds(Boolean local, Guid domainKey)
    {
      try
      {
        return GetClientIds(domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get client IDs.", ex);
      }
      return new Guid[0];
    }
    internal override ClientReference[] _GetClients(Boolean local, Guid domainKey)
    {
      try
      {
        return GetClients(domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get clients.", ex);
      }
      return new ClientReference[0];
    }
    internal override Guid[] _GetSubscribedClientIds(String channel, Boolean local, Guid domainKey)
    {
      try
      {
        return GetSubscribedClientIds(channel, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get subscribed client IDs.", ex);
      }
      return new Guid[0];
    }
    internal override ClientReference[] _GetSubscribedClients(String channel, Boolean local, Guid domainKey)
    {
      try
      {
        return GetSubscribedClients(channel, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get subscribed clients.", ex);
      }
      return new ClientReference[0];
    }
    internal override Guid[] _GetBoundClientIds(Record record, Boolean local, Guid domainKey)
    {
      try
      {
        return GetBoundClientIds(record, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get bound client IDs.", ex);
      }
      return new Guid[0];
    }
    internal override ClientReference[] _GetBoundClients(Record record, Boolean local, Guid domainKey)
    {
      try
      {
        return GetBoundClients(record, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get bound clients.", ex);
      }
      return new ClientReference[0];
    }
    /// <summary>
    /// Unlike the list getters, subscription and binding lookups return null on failure.
    /// </summary>
    internal override Subscriptions _GetSubscriptions(Guid clientId, Guid domainKey)
    {
      try
      {
        return GetSubscriptions(clientId, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get subscribed channels.", ex);
      }
      return null;
    }
    internal override Bindings _GetBindings(Guid clientId, Guid domainKey)
    {
      try
      {
        return GetBindings(clientId, domainKey);
      }
      catch (Exception ex)
      {
        Log.Error("Could not get bound records.", ex);
      }
      return null;
    }
  }
}
