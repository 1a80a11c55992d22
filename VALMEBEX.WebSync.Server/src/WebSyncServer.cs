using System;
using System.Linq;
using System.Web;
using System.Web.Routing;
using System.Net.WebSockets;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>An object containing the basic configuration and operations of the WebSync server.</summary>
    public static class WebSyncServer
    {
        #region Properties
        /// <summary>A boolean indicating if the current HTTPApplication was resolved as a WebSync endpoint (call RequestHandler.AssertLoaded or check LastFatalMessage).</summary>
        public static bool IsEndpoint { get { return RequestHandler.IsEndpoint; } set { RequestHandler.IsEndpoint = value; } }
        /// <summary>A boolean indicating if the WebSync endpoint on this HTTPApplication was created as expected, and is now ready to process requests.</summary>
        public static bool IsActive { get { return RequestHandler.IsLoaded; } }
        /// <summary>Returns the last fatal error message, if the WebSync endpoint failed to load.</summary>
        public static string LastFatalMessage { get { return RequestHandler.LastFatalMessage; } }
        /// <summary>Gets or sets the default response handler for this server (applies to new connections).</summary>
        public static Func<HttpContextBase, string> DefaultResponseHandler { get { return RequestHandler.DefaultResponseHandler; } set { RequestHandler.DefaultResponseHandler = value; } }
        /// <summary>Gets or sets a bool that specifies if automatic webservice/client validation should be disabled (i.e. you applied the security attribute to the proper methods manually).</summary>
        public static bool DisableSecurityExtension { get { return RequestHandler.DisableSecurityExtension; } set { RequestHandler.DisableSecurityExtension = value; } }
        /// <summary>Returns true if WebSockets are enabled for this server instance. False otherwise.</summary>
        public static bool WebSocketsEnabled { get { return WebSyncWebSockets.WebSocketsEnabled; } }
        #endregion

        #region Method Overloads
        // ENABLE WEBSOCKETS

        /// <summary>Enables web sockets support for this <see cref="WebSyncServer"/> instance.</summary>
        public static void EnableWebSockets()
        {
            // invoke into util class
            WebSyncWebSockets.Enable();
        }

        // DISABLE WEBSOCKETS

        /// <summary>Disables web sockets support for this <see cref="WebSyncServer"/> instance.</summary>
        public static void DisableWebSockets()
        {
            // invoke into util class
            WebSyncWebSockets.Disable();
        }

        // NOTIFY

        /// <summary>Delivers a notification to a specific <see cref="Client"/>.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to receive the notification.</param>
        /// <param name="dataJson">The data (as JSON) to include in the notification.</param>
        /// <param name="tag">An optional value that indicates the data sender's intent.</param>
        /// <param name="notifierId">The <see cref="Client"/> delivering the notification (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your notification.</param>
        /// <remarks><para>The ID can be gathered using several methods: <see cref="VALMEBEX.WebSync.PublicationClient.Notifying.Register()"/>.</para></remarks>
        /// <returns>Returns the <see cref="Notification"/> that was created during this operation (may be null if no clients were reached).</returns>
        public static Notification Notify(Guid clientId, string dataJson, string tag = null, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Notify(clientId, dataJson, tag, notifierId, domainKey, bindings); }
        /// <summary>Delivers a notification to a specific <see cref="Client"/>.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to receive the notification.</param>
        /// <param name="dataBytes">The data (as byte array) to include in the notification.</param>
        /// <param name="tag">An optional value that indicates the data sender's intent.</param>
        /// <param name="notifierId">The <see cref="Client"/> delivering the notification (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your notification.</param>
        /// <remarks><para>The ID can be gathered using several methods: <see cref="VALMEBEX.WebSync.PublicationClient.Notifying.Register()"/>.</para></remarks>
        /// <returns>Returns the <see cref="Notification"/> that was created during this operation (may be null if no clients were reached).</returns>
        public static Notification Notify(Guid clientId, byte[] dataBytes, string tag = null, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Notify(clientId, dataBytes, tag, notifierId, domainKey, bindings); }
        /// <summary>Delivers a notification to a specific <see cref="Client"/>.</summary>
        /// <param name="notification">The notification to deliver to the <see cref="Client"/>.</param>
        /// <param name="notifierId">The <see cref="Client"/> delivering the notification (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your notification.</param>
        /// <returns>Returns the notification exactly as it was passed into this method.  Will be null if the client could not be reached.</returns>
        public static Notification Notify(Notification notification, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Notify(notification, notifierId, domainKey, bindings); }
        /// <summary>Delivers all the <see name="Notification"/> objects to their respective <see cref="Client"/> objects.</summary>
        /// <param name="notifications">The notifications to be delivered to the <see cref="Client"/>.</param>
        /// <param name="notifierId">The <see cref="Client"/> delivering the notification (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your notification.</param>
        /// <returns>Returns the notifications exactly as they were passed into this method.  Notifications will be null if the client could not be reached.</returns>
        public static Notification[] Notify(Notification[] notifications, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Notify(notifications, notifierId, domainKey, bindings); }

        // PUBLISH

        /// <summary>Delivers a publication to all <see cref="Client"/> objects attached to the given channel.</summary>
        /// <param name="channel">The channel to deliver the <see cref="Publication"/> to.</param>
        /// <param name="dataJson">The data (as JSON) to include in the publication.</param>
        /// <param name="tag">An optional value that indicates the data sender's intent.</param>
        /// <param name="publisherId">The <see cref="Client"/>  delivering the publication (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your publication.</param>
        /// <returns>Returns the <see cref="Publication"/> that was created during this operation (may be null if no clients were reached).</returns>
        public static Publication Publish(string channel, string dataJson, string tag = null, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Publish(channel, dataJson, tag, publisherId, domainKey, bindings); }
        /// <summary>Delivers a publication to all <see cref="Client"/> objects attached to the given channel.</summary>
        /// <param name="channel">The channel to deliver the <see cref="Publication"/> to.</param>
        /// <param name="dataBytes">The data (as byte array) to include in the publication.</param>
        /// <param name="tag">An optional value that indicates the data sender's intent.</param>
        /// <param name="publisherId">The <see cref="Client"/>  delivering the publication (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your publication.</param>
        /// <returns>Returns the <see cref="Publication"/> that was created during this operation (may be null if no clients were reached).</returns>
        public static Publication Publish(string channel, byte[] dataBytes, string tag = null, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Publish(channel, dataBytes, tag, publisherId, domainKey, bindings); }
        /// <summary>Delivers a publication to all <see cref="Client"/> objects attached to the given channel.</summary>
        /// <param name="publication">The publication to deliver to <see cref="Client"/> objects subscribed to the channel.</param>
        /// <param name="publisherId">The <see cref="Client"/>  delivering the publication (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your publication.</param>
        /// <returns>Returns the publication exactly as it was passed into this method.  Will be null if no clients accepted it.</returns>
        public static Publication Publish(Publication publication, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Publish(publication, publisherId, domainKey, bindings); }
        /// <summary>Delivers one or more publications to all subscribers of their respective channels.</summary>
        /// <param name="publications">The <see cref="Publication"/> objects that define the channels and their arguments.</param>
        /// <param name="publisherId">The <see cref="Client"/> delivering the publications (defaults to the server).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <param name="bindings">An optional collection of bindings related to your publication.</param>
        /// <returns>Returns the publications exactly as they were passed into this method.  Publications will be null if they could not be delivered.</returns>
        public static Publication[] Publish(Publication[] publications, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null) { return RequestHandler.Publish(publications, publisherId, domainKey, bindings); }

        // BIND

        /// <summary>Binds a specified <see cref="Client"/> to the given <see cref="Record" />.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be bound.</param>
        /// <param name="key">The string that uniquely identifies the <see cref="Record"/> to bind to the <see cref="Client"/>.</param>
        /// <param name="valueJson">The JSON for the special value associated with the binding that should be sent to the client.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <remarks><para>An attempt to bind the same key multiple times will modify the existing <see cref="Record"/> arguments with the arguments contained in the operation.</para></remarks>
        /// <returns>Returns a boolean indicating if the given binding was successful.</returns>
        public static bool Bind(Guid clientId, string key, string valueJson, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Bind(clientId, key, valueJson, notifyClient, domainKey); }
        /// <summary>Binds a specified <see cref="Client"/> to the given <see cref="Record" />.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be bound.</param>
        /// <param name="key">The string that uniquely identifies the <see cref="Record"/> to bind to the <see cref="Client"/>.</param>
        /// <param name="valueJson">The JSON for the special value associated with the binding that should be sent to the client.</param>
        /// <param name="boundRecords">The resulting bound records.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <remarks><para>An attempt to bind the same key multiple times will modify the existing <see cref="Record"/> arguments with the arguments contained in the operation.</para></remarks>
        /// <returns>Returns a boolean indicating if the given binding was successful.</returns>
        public static bool Bind(Guid clientId, string key, string valueJson, out Record[] boundRecords, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Bind(clientId, key, valueJson, out boundRecords, notifyClient, domainKey); }
        /// <summary>Binds a specified <see cref="Client"/> to the given <see cref="Record" />.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be bound.</param>
        /// <param name="record">The record to bind to the <see cref="Client"/>.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <remarks><para>An attempt to bind the same key multiple times will modify the existing <see cref="Record"/> arguments with the arguments contained in the operation.</para></remarks>
        /// <returns>Returns a boolean indicating if the given binding was successful.</returns>
        public static bool Bind(Guid clientId, Record record, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Bind(clientId, record, notifyClient, domainKey); }
        /// <summary>Binds a specified <see cref="Client"/> to the given <see cref="Record" />.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be bound.</param>
        /// <param name="record">The record to bind to the <see cref="Client"/>.</param>
        /// <param name="boundRecords">The resulting bound records.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <remarks><para>An attempt to bind the same key multiple times will modify the existing <see cref="Record"/> arguments with the arguments contained in the operation.</para></remarks>
        /// <returns>Returns a boolean indicating if the given binding was successful.</returns>
        public static bool Bind(Guid clientId, Record record, out Record[] boundRecords, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Bind(clientId, record, out boundRecords, notifyClient, domainKey); }
        /// <summary>Binds a specified <see cref="Client"/> to the given <see cref="Record" />.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be bound.</param>
        /// <param name="records">The records to bind to the <see cref="Client"/>.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <remarks><para>An attempt to bind the same key multiple times will modify the existing <see cref="Record"/> arguments with the arguments contained in the operation.</para></remarks>
        /// <returns>Returns a boolean indicating if the given bindings were successful.</returns>
        public static bool BindMany(Guid clientId, Record[] records, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.BindMany(clientId, records, notifyClient, domainKey); }
        /// <summary>Binds a specified <see cref="Client"/> to the given <see cref="Record" />.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be bound.</param>
        /// <param name="records">The records to bind to the <see cref="Client"/>.</param>
        /// <param name="boundRecords">The resulting bound records.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <remarks><para>An attempt to bind the same key multiple times will modify the existing <see cref="Record"/> arguments with the arguments contained in the operation.</para></remarks>
        /// <returns>Returns a boolean indicating if the given bindings were successful.</returns>
        public static bool BindMany(Guid clientId, Record[] records, out Record[] boundRecords, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.BindMany(clientId, records, out boundRecords, notifyClient, domainKey); }

        // UNBIND

        /// <summary>Unbinds a <see cref="Client"/> from the given key.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be unbound.</param>
        /// <param name="key">The string that uniquely identifies the <see cref="Record"/> to unbind from the <see cref="Client"/>.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unbinding was successful.</returns>
        public static bool Unbind(Guid clientId, string key, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Unbind(clientId, key, notifyClient, domainKey); }
        /// <summary>Unbinds a <see cref="Client"/> from the given key.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be unbound.</param>
        /// <param name="key">The string that uniquely identifies the <see cref="Record"/> to unbind from the <see cref="Client"/>.</param>
        /// <param name="unboundRecords">The resulting unbound records.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unbinding was successful.</returns>
        public static bool Unbind(Guid clientId, string key, out Record[] unboundRecords, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Unbind(clientId, key, out unboundRecords, notifyClient, domainKey); }
        /// <summary>Unbinds a <see cref="Client"/> from the given record.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be unbound.</param>
        /// <param name="record">The record from which to remove the binding.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unbinding was successful.</returns>
        public static bool Unbind(Guid clientId, Record record, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Unbind(clientId, record, notifyClient, domainKey); }
        /// <summary>Unbinds a <see cref="Client"/> from the given record.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be unbound.</param>
        /// <param name="record">The record from which to remove the binding.</param>
        /// <param name="unboundRecords">The resulting unbound records.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unbinding was successful.</returns>
        public static bool Unbind(Guid clientId, Record record, out Record[] unboundRecords, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Unbind(clientId, record, out unboundRecords, notifyClient, domainKey); }
        /// <summary>Unbinds a <see cref="Client"/> from the given records.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be unbound.</param>
        /// <param name="records">The records from which to remove the binding.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unbinding was successful.</returns>
        public static bool UnbindMany(Guid clientId, Record[] records, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnbindMany(clientId, records, notifyClient, domainKey); }
        /// <summary>Unbinds a <see cref="Client"/> from the given records.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be unbound.</param>
        /// <param name="records">The records from which to remove the binding.</param>
        /// <param name="unboundRecords">The resulting unbound records.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new bindings.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unbinding was successful.</returns>
        public static bool UnbindMany(Guid clientId, Record[] records, out Record[] unboundRecords, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnbindMany(clientId, records, out unboundRecords, notifyClient, domainKey); }

        // SUBSCRIBE

        /// <summary>Subscribes a specified <see cref="Client"/> to the given channel.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to subscribe.</param>
        /// <param name="channel">The channel to which to subscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns the boolean indicating if the given subscribe was successful.</returns>
        public static bool Subscribe(Guid clientId, string channel, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Subscribe(clientId, channel, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channel.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to subscribe.</param>
        /// <param name="channel">The channel to which to subscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="subscribedChannels">The resulting subscribed channels.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns the boolean indicating if the given subscribe was successful.</returns>
        public static bool Subscribe(Guid clientId, string channel, out string[] subscribedChannels, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Subscribe(clientId, channel, out subscribedChannels, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channels.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be subscribed.</param>
        /// <param name="channels">The channels to subscribe to.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given subscribes were successful.</returns>
        public static bool SubscribeMany(Guid clientId, string[] channels, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.SubscribeMany(clientId, channels, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channels.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be subscribed.</param>
        /// <param name="channels">The channels to subscribe to.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="subscribedChannels">The resulting subscribed channels.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given subscribes were successful.</returns>
        public static bool SubscribeMany(Guid clientId, string[] channels, out string[] subscribedChannels, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.SubscribeMany(clientId, channels, out subscribedChannels, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channel, applying the given tag to all publications and notifications.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be subscribed.</param>
        /// <param name="channel">The channel to subscribe the client to.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag to apply to subscriber messages for this channel.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given subscription was successful.</returns>
        public static bool SubscribeWithTag(Guid clientId, string channel, string tag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.SubscribeWithTag(clientId, channel, tag, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channel, applying the given tag to all publications and notifications.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be subscribed.</param>
        /// <param name="channel">The channel to subscribe the client to.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag to apply to subscriber messages for this channel.</param>
        /// <param name="subscribedChannels">The resulting subscribed channels.</param>
        /// <param name="subscribedTag">The resulting channel tag.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given subscription was successful.</returns>
        public static bool SubscribeWithTag(Guid clientId, string channel, string tag, out string[] subscribedChannels, out string subscribedTag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.SubscribeWithTag(clientId, channel, tag, out subscribedChannels, out subscribedTag, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channels, applying the given tag to all publications and notifications.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be subscribed.</param>
        /// <param name="channels">The channels to subscribe to.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag to apply to subscriber messages for this channel.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given subscriptions were successful.</returns>
        public static bool SubscribeManyWithTag(Guid clientId, string[] channels, string tag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.SubscribeManyWithTag(clientId, channels, tag, notifyClient, domainKey); }
        /// <summary>Subscribes a specified <see cref="Client"/> to the given channels, applying the given tag to all publications and notifications.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> that should be subscribed.</param>
        /// <param name="channels">The channels to subscribe to.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag to apply to subscriber messages for this channel.</param>
        /// <param name="subscribedChannels">The resulting subscribed channels.</param>
        /// <param name="subscribedTag">The resulting channel tag.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given subscriptions were successful.</returns>
        public static bool SubscribeManyWithTag(Guid clientId, string[] channels, string tag, out string[] subscribedChannels, out string subscribedTag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.SubscribeManyWithTag(clientId, channels, tag, out subscribedChannels, out subscribedTag, notifyClient, domainKey); }

        // UNSUBSCRIBE

        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channel.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channel">The channel from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscription was successful.</returns>
        public static bool Unsubscribe(Guid clientId, string channel, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Unsubscribe(clientId, channel, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channel.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channel">The channel from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="unsubscribedChannels">The resulting unsubscribed channels.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscription was successful.</returns>
        public static bool Unsubscribe(Guid clientId, string channel, out string[] unsubscribedChannels, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.Unsubscribe(clientId, channel, out unsubscribedChannels, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channels.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channels">The channels from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscriptions were successful.</returns>
        public static bool UnsubscribeMany(Guid clientId, string[] channels, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnsubscribeMany(clientId, channels, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channels.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channels">The channels from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="unsubscribedChannels">The resulting unsubscribed channels.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscriptions were successful.</returns>
        public static bool UnsubscribeMany(Guid clientId, string[] channels, out string[] unsubscribedChannels, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnsubscribeMany(clientId, channels, out unsubscribedChannels, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channel with the given tag.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channel">The channel from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag for the subscription to unsubscribe.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscription was successful.</returns>
        public static bool UnsubscribeWithTag(Guid clientId, string channel, string tag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnsubscribeWithTag(clientId, channel, tag, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channel with the given tag.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channel">The channel from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag for the subscription to unsubscribe.</param>
        /// <param name="unsubscribedChannels">The resulting unsubscribed channels.</param>
        /// <param name="unsubscribedTag">The resulting channel tag.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscription was successful.</returns>
        public static bool UnsubscribeWithTag(Guid clientId, string channel, string tag, out string[] unsubscribedChannels, out string unsubscribedTag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnsubscribeWithTag(clientId, channel, tag, out unsubscribedChannels, out unsubscribedTag, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channels with the given tag.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channels">The channels from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag for the subscription to unsubscribe.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscription was successful.</returns>
        public static bool UnsubscribeManyWithTag(Guid clientId, string[] channels, string tag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnsubscribeManyWithTag(clientId, channels, tag, notifyClient, domainKey); }
        /// <summary>Unsubscribes a specified <see cref="Client"/> from the given channels with the given tag.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> to unsubscribe.</param>
        /// <param name="channels">The channels from which to unsubscribe the client.  Wildcards are allowed as defined in the WebSync server documentation.</param>
        /// <param name="tag">The tag for the subscription to unsubscribe.</param>
        /// <param name="unsubscribedChannels">The resulting unsubscribed channels.</param>
        /// <param name="unsubscribedTag">The resulting channel tag.</param>
        /// <param name="notifyClient">True if the client should be notified with a simple notification that carries its new subscriptions.</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        /// <returns>Returns a boolean indicating if the given unsubscription was successful.</returns>
        public static bool UnsubscribeManyWithTag(Guid clientId, string[] channels, string tag, out string[] unsubscribedChannels, out string unsubscribedTag, bool notifyClient = false, Guid? domainKey = null) { return RequestHandler.UnsubscribeManyWithTag(clientId, channels, tag, out unsubscribedChannels, out unsubscribedTag, notifyClient, domainKey); }

        // CLIENT METADATA

        /// <summary>Returns the client info for the client identified by clientId.</summary>
        /// <param name="clientId">The ID of the <see cref="Client"/> for which to return information.</param>
        /// <param name="local">Specifies whether or not to return the client only if it resides on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static ClientReference GetClient(Guid clientId, bool local = false, Guid? domainKey = null) { return RequestHandler.GetClient(clientId, local, domainKey); }
        /// <summary>Returns the total amount of <see cref="Client"/> objects in the system.</summary>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static int GetClientCount(bool local = false, Guid? domainKey = null) { return RequestHandler.GetClientCount(local, domainKey); }
        /// <summary>Returns the total amount of <see cref="Client"/> objects in the system that are subscribed to a particular channel.</summary>
        /// <param name="channel">Channel to use for the count.</param>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The domain to use for this operation.</param>
        public static int GetSubscribedClientCount(string channel, bool local = false, Guid? domainKey = null) { return RequestHandler.GetSubscribedClientCount(channel, local, domainKey); }
        /// <summary>Returns the total amount of <see cref="Client"/> objects in the system that share the binding specified.</summary>
        /// <param name="record">The binding corresponding to the <see cref="Client"/> objects to return.</param>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static int GetBoundClientCount(Record record, bool local = false, Guid? domainKey = null) { return RequestHandler.GetBoundClientCount(record, local, domainKey); }
        /// <summary>Returns an array of all <see cref="Client"/> IDs.</summary>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static Guid[] GetClientIds(bool local = false, Guid? domainKey = null) { return RequestHandler.GetClientIds(local, domainKey); }
        /// <summary>Returns an array of all <see cref="Client"/> objects.</summary>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static ClientReference[] GetClients(bool local = false, Guid? domainKey = null) { return RequestHandler.GetClients(local, domainKey); }
        /// <summary>Returns an array of all <see cref="Client"/> IDs subscribed to a particular channel.</summary>
        /// <param name="channel">Subscribed channel.</param>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static Guid[] GetSubscribedClientIds(string channel, bool local = false, Guid? domainKey = null) { return RequestHandler.GetSubscribedClientIds(channel, local, domainKey); }
        /// <summary>Returns an array of all <see cref="Client"/> objects subscribed to a particular channel.</summary>
        /// <param name="channel">Subscribed channel.</param>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static ClientReference[] GetSubscribedClients(string channel, bool local = false, Guid? domainKey = null) { return RequestHandler.GetSubscribedClients(channel, local, domainKey); }
        /// <summary>Returns an array of all <see cref="Client"/> IDs bound to a particular piece of data.</summary>
        /// <param name="record">The binding corresponding to the <see cref="Client"/> objects to return.</param>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static Guid[] GetBoundClientIds(Record record, bool local = false, Guid? domainKey = null) { return RequestHandler.GetBoundClientIds(record, local, domainKey); }
        /// <summary>Returns an array of all <see cref="Client"/> objects bound to a particular piece of data.</summary>
        /// <param name="record">The binding corresponding to the <see cref="Client"/> objects to return.</param>
        /// <param name="local">Specifies whether or not to count clients only on this server instance (false by default).</param>
        /// <param name="domainKey">The optional key corresponding to the <see cref="Client"/> domain.</param>
        public static ClientReference[] GetBoundClients(Record record, bool local = false, Guid? domainKey = null) { return RequestHandler.GetBoundClients(record, local, domainKey); }

        // SUBSCRIPTIONS/BINDINGS

        /// <summary>Gets the subscriptions for a given client.</summary>
        /// <param name="clientId">The ID of the client whose subscriptions to retrieve.</param>
        /// <param name="domainKey">The domain of the client.</param>
        public static Subscriptions GetSubscriptions(Guid clientId, Guid? domainKey = null) { return RequestHandler.GetSubscriptions(clientId, domainKey); }
        /// <summary>Gets the bindings for a given client.</summary>
        /// <param name="clientId">The ID of the client whose bindings to retrieve.</param>
        /// <param name="domainKey">The domain of the client.</param>
        public static Bindings GetBindings(Guid clientId, Guid? domainKey = null) { return RequestHandler.GetBindings(clientId, domainKey); }
        #endregion

        #region Add Route
        /// <summary>Adds a webform route in the System.Web.Routing namespace, to allow direct WebSync endpoints through webform requests.</summary>
        /// <param name="requestUrl">The <see cref="RouteTable"/> path for this WebSync endpoint (for instance, "WebSync.ashx").</param>
        public static void AddRoute(string requestUrl)
        {
            // The three route methods differ only in the handler type they register. The handler
            // type's interfaces decide what session access ASP.NET gives each request on that
            // path. This one registers RequestHandler, the same type whose static members back
            // every other member of this class.
            VALMEBEX.Server.RouteHandler.AddRoute(requestUrl, typeof(RequestHandler), false);
        }
        /// <summary>Adds a webform route in the System.Web.Routing namespace, to allow direct WebSync endpoints through webform requests.  All session data will be readable for requests created with this endpoint.</summary>
        /// <param name="requestUrl">The <see cref="RouteTable"/> path for this WebSync endpoint (for instance, "WebSync.ashx").</param>
        public static void AddSessionRoute(string requestUrl)
        {
            // SessionRequestHandler implements IReadOnlySessionState, so ASP.NET loads session
            // data for these requests with read-only access. Requests routed here do not hold the
            // exclusive session lock.
            VALMEBEX.Server.RouteHandler.AddRoute(requestUrl, typeof(SessionRequestHandler), false);
        }
        /// <summary>Adds a webform route in the System.Web.Routing namespace, to allow direct WebSync endpoints through webform requests.  All session data will be accessible for requests created with this endpoint.</summary>
        /// <param name="requestUrl">The <see cref="RouteTable"/> path for this WebSync endpoint (for instance, "WebSync.ashx").</param>
        public static void AddExclusiveSessionRoute(string requestUrl)
        {
            // Identical to AddSessionRoute except for the handler type passed. Any difference in
            // session access comes from ExclusiveSessionRequestHandler itself.
            VALMEBEX.Server.RouteHandler.AddRoute(requestUrl, typeof(ExclusiveSessionRequestHandler), false);
        }
        #endregion
    }
}
