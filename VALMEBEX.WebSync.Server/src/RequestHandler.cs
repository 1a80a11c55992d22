using System;
using System.Collections.Specialized;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Web;
using VALMEBEX.Server;
using VALMEBEX.WebSync.Server.Configuration;
using Logger = VALMEBEX.Server.Logger;
using System.Runtime.CompilerServices;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Represents the entry point into the WebSync server and dictates how it handles connections and requests.
	/// </summary>
	public class RequestHandler : IHttpAsyncHandler
	{

		#region Static Properties

		/// <summary>
		/// Gets the WebSync <see cref="RequestManager"/> being used by the application.
		/// </summary>
		internal static RequestManager RequestManager;

		#endregion

		#region Static Fields

		/// <summary>
		/// Holds the message from the most recent failed initialization step, so LastFatalMessage
		/// can report why loading failed rather than only the generic text.
		/// </summary>
		private static string _LastFatalMessage = null;
		/// <summary>
		/// Fallback text used by LastFatalMessage and GetDefaultResponse when no specific failure
		/// message was recorded.
		/// </summary>
		private static string GenericFatalMessage = "The request handler could not be initialized. Validate your web.config and check your logs for additional details.";
		/// <summary>
		/// Starts as GetDefaultResponse, and the DefaultResponseHandler setter puts it back
		/// whenever null is assigned, so the handler is never null when a GET request invokes it.
		/// </summary>
		private static Func<HttpContextBase, String> _DefaultResponse = new Func<HttpContextBase,string>(GetDefaultResponse);

		#endregion

		#region Static Properties

		/// <summary>
		/// Gets a message describing the last situation in which the request manager could not successfully initially or after being unloaded.
		/// </summary>
		internal static string LastFatalMessage
		{
			get
			{
				// Once the request manager exists, any earlier failure text is hidden, so callers
				// only ever see a message while loading has failed.
				if (IsLoaded) { return null; }
				// The static constructor can leave RequestManager null without recording a
				// message, for example if it throws before any Fatal call; the generic text covers
				// that case.
				if (String.IsNullOrEmpty(_LastFatalMessage)) {
					return GenericFatalMessage;
				}
				return _LastFatalMessage;
			}
		}


		/// <summary>
		/// Gets or sets a flag that controls whether or not to automatically process WebSync requests by custom handlers.
		/// </summary>
		internal static bool IsEndpoint { get; set; }

		/// <summary>
		/// Gets a flag that indicates whether the request handler successfully initialized using the application's configured <see cref="Provider"/>.
		/// </summary>
		internal static bool IsLoaded { get { return (RequestManager != null); } }

		/// <summary>
		/// Gets or sets the response that is output if WebSync is reached using a standard HTTP GET request instead of a WebSync request.
		/// </summary>
		internal static Func<HttpContextBase, String> DefaultResponseHandler
		{
			get { return RequestHandler._DefaultResponse; }
			set
			{
				// Assigning null restores the built-in response instead of storing null, so
				// BeginProcessHttpRequest can always invoke the handler without a null check.
				if (value == null) { value = GetDefaultResponse; }
				RequestHandler._DefaultResponse = value;
			}
		}

		/// <summary>
		/// Gets or sets a flag that controls whether or not to disable the security extension.
		/// </summary>
		internal static bool DisableSecurityExtension { get; set; }

		#endregion

		#region Constructors
		//-------------------------------------------------------------------------------------
		// Constructors

		static RequestHandler()
		{
			// Logging must be set up first because every later failure path reports through
			// Logger; if this step fails there is nothing to log to, so the constructor stops and
			// leaves IsLoaded false.
			try
			{
				Manager.InitializeLogging(BaseConfig<Config, ServerConfig>.Current);
			}
			catch (Exception ex)
			{
				Fatal("Request handler could not be initialized. Could not initialize logging.", ex);
				// Returning here leaves RequestManager null, so every server method throws
				// InvalidOperationException with the recorded message and every request gets an
				// error response.
				return;
			}

			// The Request Manager is a singleton. Initializing it does not guarantee the existence of the handler object.
			Logger.Log.Info("Initializing request handler.");

			// Get the configured provider type
			try
			{
				// Each nested try below records its own Fatal message, so LastFatalMessage names
				// the stage that failed: reading config, finding the type, creating the provider,
				// or creating the manager.
				String providerTypeName = GetProviderTypeName();
				if (!String.IsNullOrEmpty(providerTypeName))
				{
					try
					{
						Assembly providerTypeAssembly;
						// A null result and an exception are handled separately: null means the
						// type name was not found, while an exception means the type could not be
						// read from its assembly.
						Type providerType = Manager.LoadType(providerTypeName, out providerTypeAssembly);

						if (providerType != null)
						{
							// Load an instance of the provider
							try
							{
								// LoadProvider has already called StartupInternal by this point,
								// so the provider is configured before the request manager
								// receives it.
								Provider provider = LoadProvider(providerType);

								// Load the WebSync request manager
								try
								{
									// The request manager is assigned before WebSockets are
									// enabled, so a WebSocket failure never leaves IsLoaded false.
									RequestManager = new RequestManager(provider);

									// WebSocket support is optional: a failure here is only a
									// warning, and Disable is called so the server keeps running
									// without it.
									try {
										Logger.Log.Info("Enabling WebSocket support.");
										WebSyncWebSockets.Enable();
									} catch (Exception wsEx) {
										Logger.Log.Warn("Could not enable WebSocket support.", wsEx);
										WebSyncWebSockets.Disable();
									}
								}
								catch (Exception ex)
								{
									// Reaching this branch means the provider was created but no
									// manager exists, so RequestManager stays null and IsLoaded
									// stays false.
									Fatal("Request handler could not be initialized. Could not create WebSync manager.", ex);
								}
							}
							catch (Exception ex)
							{
								Fatal("Request handler could not be initialized. Could not create instance of provider.", ex);
							}
						}
						else
						{
							Fatal(String.Format("Request handler could not be initialized. Could not locate provider type {0}.", providerTypeName));
						}
					}
					catch (Exception ex)
					{
						// This outer catch also catches exceptions from the inner Fatal calls
						// themselves, but only after the inner message has been stored.
						Fatal("Request handler could not be initialized. Could not retrieve provider type from assembly.", ex);
					}
				}
				else
				{
					// The provider type is invalid
					Fatal("Request handler could not be initialized. Provider type is null or empty.");
				}
			}
			catch (Exception ex)
			{
				// Catches failures while reading the provider type name from configuration, and
				// anything not handled by the inner blocks.
				Fatal("Request handler could not be initialized. Provider type could not be loaded from Web.config.", ex);
			}
		}

		/// <summary>
		/// Records the message for LastFatalMessage and logs it; the last call wins, so a later
		/// failure overwrites an earlier one.
		/// </summary>
		private static void Fatal(string message)
		{
			_LastFatalMessage = message;
			Logger.Log.Fatal(message);
		}

		/// <summary>
		/// The stored text includes the exception and first inner exception messages, for example
		/// "... manager. (Exception: X) (Inner Exception: Y)", while the log receives the full
		/// exception.
		/// </summary>
		private static void Fatal(string message, Exception exception)
		{
			// Only one level of InnerException is added to the stored text; deeper causes appear
			// only in the log.
			_LastFatalMessage = message + " (Exception: " + exception.Message + ")";
			if (exception.InnerException != null)
			{
				_LastFatalMessage = _LastFatalMessage + " (Inner Exception: " + exception.InnerException.Message + ")";
			}
			Logger.Log.Fatal(message, exception);
		}

		internal static bool IsOfficial(System.Reflection.Assembly assembly)
		{
			// True only for the assembly that contains this code, compared by reference.
			return (assembly == Assembly.GetExecutingAssembly());
		}

		internal static string GetProviderTypeName()
		{
			// A null or empty ProviderType setting becomes String.Empty, so the caller only needs
			// an IsNullOrEmpty check.
			string providerType = BaseConfig<Config, ServerConfig>.Current.Server.ProviderType;
			if (!String.IsNullOrEmpty(providerType))
			{
				return providerType;
			}
			return String.Empty;
		}

		/// <summary>
		/// Builds the provider, preferring a constructor that takes the configured provider
		/// settings as a NameValueCollection; otherwise the parameterless constructor is used.
		/// </summary>
		internal static Provider LoadProvider(Type providerType)
		{
			Provider provider = null;

			// Check for any constructors that PROPERLY take in a name value collection (with specific casing in the arg)
			foreach (ConstructorInfo constructor in providerType.GetConstructors())
			{
				// Only a constructor with exactly one parameter of exactly type
				// NameValueCollection counts; a derived or different collection type does not
				// match.
				ParameterInfo[] args = constructor.GetParameters();
				if (args.Length == 1 && args[0].ParameterType == typeof(NameValueCollection))
				{
					// third party provider with name value constructor
					provider = Activator.CreateInstance(providerType, BaseConfig<Config, ServerConfig>.Current.Server.ProviderSettings.ToCollection()) as Provider;
					// Stops at the first matching constructor, so the configured settings are
					// passed only once.
					break;
				}
			}

			// If we couldn't find the arg we wanted to pass in, just load it with the parameterless constructor
			if (provider == null)
			{
				// third party provider without name value constructor
				provider = Activator.CreateInstance(providerType) as Provider;
			}

			// Configure the provider
			provider.StartupInternal();

			// Returns null only if neither constructor produced a Provider, but StartupInternal
			// above would already have thrown in that case.
			return provider;
		}

		internal static String GetDefaultResponse(HttpContextBase context)
		{
			// Shown to plain GET requests, so a browser check shows the generic failure text while
			// the server is not loaded.
			if (!IsLoaded) { return GenericFatalMessage; }
			return "OK";
		}

		#endregion

		#region Server Methods
		//-------------------------------------------------------------------------------------
		// Server Methods

		/// <summary>
		/// Sends an event to all clients (or a specific client ID).
		/// </summary>
		/// <param name="clientId">The client ID of the client you wish to send the notification to, or Empty for all clients.</param>
		/// <param name="dataJson">The string data to send to the clients.</param>
		/// <param name="tag">The tag of the event.</param>
		/// <param name="notifierId">The ID that represents the notifier (and is returned in the event's 
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>); defaults to Guid.Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the message (leave
		/// blank to send to all clients without checking bindings).</param>
		internal static Notification Notify(Guid clientId, string dataJson, string tag = null, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// Wraps the JSON payload in a Notification and sends it through the batch path, so all
			// overloads share the same defaulting and loaded checks.
			return RequestHandler.Notify(new Notification(clientId, dataJson, tag), notifierId, domainKey, bindings);
		}

		/// <summary>
		/// Sends an event to all clients (or a specific client ID).
		/// </summary>
		/// <param name="clientId">The client ID of the client you wish to send the notification to, or Empty for all clients.</param>
		/// <param name="dataBytes">The binary data to send to the clients.</param>
		/// <param name="tag">The tag of the event.</param>
		/// <param name="notifierId">The ID that represents the notifier (and is returned in the event's 
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>), or Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the message (leave
		/// blank to send to all clients without checking bindings).</param>
		internal static Notification Notify(Guid clientId, Byte[] dataBytes, string tag = null, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// Binary counterpart of the JSON overload; both go through the same batch Notify.
			return RequestHandler.Notify(new Notification(clientId, dataBytes, tag), notifierId, domainKey, bindings);
		}

		/// <summary>
		/// Sends an event to all clients (or a specific client ID).
		/// </summary>
		/// <param name="notification">The notification to be sent.</param>
		/// <param name="notifierId">The ID that represents the notifier (and is returned in the event's 
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>); defaults to Guid.Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the message (leave
		/// blank to send to all clients without checking bindings).</param>
		internal static Notification Notify(Notification notification, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// Sends a batch of one; a null or empty result from the manager becomes null here
			// instead of an index error.
			Notification[] notifications = RequestHandler.Notify(new Notification[] { notification }, notifierId, domainKey, bindings);
			if (notifications == null || notifications.Length == 0)
			{
				return null;
			}
			else
			{
				return notifications[0];
			}
		}

		/// <summary>
		/// Sends multiple events to all clients (or a specific client ID).
		/// </summary>
		/// <param name="notifications">The notifications to be sent.</param>
		/// <param name="notifierId">The ID that represents the notifier (and is returned in the event's 
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>), or Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the message (leave
		/// blank to send to all clients without checking bindings).</param>
		internal static Notification[] Notify(Notification[] notifications, Guid? notifierId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// The domain key defaults before the loaded check, but the order does not change the
			// result: an unloaded handler always throws.
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			// Server-side calls throw while unloaded, whereas ProcessState answers requests with
			// an error message; LastFatalMessage is never null here because IsLoaded is false.
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			return RequestHandler.RequestManager.ServerNotify(notifications, notifierId, domainKey.Value, bindings);
		}

		/// <summary>
		/// Publishes data to the subscribers of the channel.
		/// </summary>
		/// <param name="channel">The string data to send to the clients.</param>
		/// <param name="dataBytes">The binary data to send to the clients.</param>
		/// <param name="tag">The tag of the event.</param>
		/// <param name="publisherId">The ID that represents the publisher (and is returned in the
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>); defaults to Guid.Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the publication (leave
		/// blank to send to all subscribed clients without checking bindings).</param>
		internal static Publication Publish(String channel, byte[] dataBytes, string tag = null, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// Binary counterpart of the JSON Publish; both use the same batch path.
			return RequestHandler.Publish(new Publication(channel, dataBytes, tag), publisherId, domainKey, bindings);
		}

		/// <summary>
		/// Publishes data to the subscribers of the channel.
		/// </summary>
		/// <param name="channel">The string data to send to the clients.</param>
		/// <param name="dataJson">The string data to send to the clients.</param>
		/// <param name="tag">The tag of the event.</param>
		/// <param name="publisherId">The ID that represents the publisher (and is returned in the
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>); defaults to Guid.Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the publication (leave
		/// blank to send to all subscribed clients without checking bindings).</param>
		internal static Publication Publish(String channel, String dataJson, string tag = null, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// Wraps the JSON payload in a Publication and sends it through the batch Publish.
			return RequestHandler.Publish(new Publication(channel, dataJson, tag), publisherId, domainKey, bindings);
		}

		/// <summary>
		/// Sends an event to all clients (or a specific client ID).
		/// </summary>
		/// <param name="publication">The notification to be sent.</param>
		/// <param name="publisherId">The ID that represents the publisher (and is returned in the
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>), or Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the publication (leave
		/// blank to send to all subscribed clients without checking bindings).</param>
		internal static Publication Publish(Publication publication, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// Publishes a batch of one; a null or empty result from the manager becomes null.
			Publication[] publications = RequestHandler.Publish(new Publication[] { publication }, publisherId, domainKey, bindings);
			if (publications == null || publications.Length == 0)
			{
				return null;
			}
			else
			{
				return publications[0];
			}
		}

		/// <summary>
		/// Sends multiple events to all clients (or a specific client ID).
		/// </summary>
		/// <param name="publications">The notifications to be sent.</param>
		/// <param name="publisherId">The ID that represents the publisher (and is returned in the
		/// <see cref="VALMEBEX.WebSync.ClientReference"/>), or Empty to represent the server.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <param name="bindings">The bindings that the client must have in order to receive the publications (leave
		/// blank to send to all subscribed clients without checking bindings).</param>
		internal static Publication[] Publish(Publication[] publications, Guid? publisherId = null, Guid? domainKey = null, Bindings bindings = null)
		{
			// A null domain key means the default domain, the same rule used by every server
			// method.
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// Bindings filter which subscribers receive the publication; null passes no filter to
			// the manager.
			return RequestHandler.RequestManager.ServerPublish(publications, publisherId, domainKey.Value, bindings);
		}

		/// <summary>
		/// Binds the given data to the given key.
		/// </summary>
		/// <param name="clientId">The ID of the client to bind the record to.</param>
		/// <param name="key">The key of the data to store.</param>
		/// <param name="valueJson">The value of the record in JSON format.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been bound
		/// to the new record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully bound.</returns>
		internal static bool Bind(Guid clientId, string key, string valueJson, bool notifyClient = false, Guid? domainKey = null)
		{
			Record[] boundRecords;
			// The bound records are dropped; use the out overload to see what was actually bound.
			return Bind(clientId, key, valueJson, out boundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Binds the given data to the given key.
		/// </summary>
		/// <param name="clientId">The ID of the client to bind the record to.</param>
		/// <param name="key">The key of the data to store.</param>
		/// <param name="valueJson">The value of the record in JSON format.</param>
		/// <param name="boundRecords">All records that were bound with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been bound
		/// to the new record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully bound.</returns>
		internal static bool Bind(Guid clientId, string key, string valueJson, out Record[] boundRecords, bool notifyClient = false, Guid? domainKey = null)
		{
			// The key and JSON value are validated later in BindMany, not here.
			return Bind(clientId, new Record(key, valueJson), out boundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Binds the given data to the given key.
		/// </summary>
		/// <param name="clientId">The ID of the client to bind the record to.</param>
		/// <param name="record">The record to bind.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been bound
		/// to the new record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully bound.</returns>
		internal static bool Bind(Guid clientId, Record record, bool notifyClient = false, Guid? domainKey = null)
		{
			Record[] boundRecords;
			return Bind(clientId, record, out boundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Binds the given data to the given key.
		/// </summary>
		/// <param name="clientId">The ID of the client to bind the record to.</param>
		/// <param name="record">The record to bind.</param>
		/// <param name="boundRecords">All records that were bound with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been bound
		/// to the new record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully bound.</returns>
		internal static bool Bind(Guid clientId, Record record, out Record[] boundRecords, bool notifyClient = false, Guid? domainKey = null)
		{
			// Every single-record bind becomes a one-element batch so that validation and
			// notification happen in one place.
			return BindMany(clientId, new Record[] { record }, out boundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Binds the given data to the given keys.
		/// </summary>
		/// <param name="clientId">The ID of the client to bind the record to.</param>
		/// <param name="records">The records to bind.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been bound
		/// to the new records.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the records were successfully bound.</returns>
		internal static bool BindMany(Guid clientId, Record[] records, bool notifyClient = false, Guid? domainKey = null)
		{
			Record[] boundRecords;
			// Discards the out array of bound records.
			return BindMany(clientId, records, out boundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Binds the given data to the given keys.
		/// </summary>
		/// <param name="clientId">The ID of the client to bind the record to.</param>
		/// <param name="records">The records to bind.</param>
		/// <param name="boundRecords">All records that were bound with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been bound
		/// to the new records.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the records were successfully bound.</returns>
		internal static bool BindMany(Guid clientId, Record[] records, out Record[] boundRecords, bool notifyClient = false, Guid? domainKey = null)
		{
			// Checks run in order: default domain, loaded state, non-empty array, then each
			// record's key and value; nothing is bound unless all of them pass.
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// Both a null array and an empty array are rejected with the same ArgumentException.
			if (records == null || records.Length < 1) { throw new ArgumentException("Please specify the record(s) to bind."); }
			foreach (Record record in records)
			{
				// A null element in the array would throw a NullReferenceException here rather
				// than an ArgumentException.
				if (String.IsNullOrEmpty(record.Key)) { throw new ArgumentException("Each record must specify a key."); }
				// Binding requires a value, unlike unbinding, which checks only the key.
				if (String.IsNullOrEmpty(record.ValueJson)) { throw new ArgumentException("Each record must specify a value in JSON format."); }
			}
			// The result is whatever the manager reports; the notification below is sent whether
			// or not binding succeeded.
			bool success = RequestHandler.RequestManager.ServerBind(clientId, records, out boundRecords, domainKey.Value);
			if (notifyClient)
			{
				// The client is told which records were actually bound, taken from the manager's
				// output, which may differ from the requested records.
				Message message = new Message(MetaChannels.Bind) { Records = boundRecords };
				// Sent with notifier Guid.Empty, the server identity, and no bindings filter, so
				// only this client ID is targeted; the tag "fm.server" marks it as a server meta
				// message.
				RequestHandler.RequestManager.ServerNotify(new Notification[] { new Notification(clientId, message.ToJson(), "fm.server") }, Guid.Empty, domainKey.Value, null);
			}
			return success;
		}

		/// <summary>
		/// Removes a record binding for the specified record key.
		/// </summary>
		/// <param name="clientId">The client ID to unbind the record from.</param>
		/// <param name="key">The key of the record to unbind.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unbound
		/// from the record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully unbound.</returns>
		internal static bool Unbind(Guid clientId, string key, bool notifyClient = false, Guid? domainKey = null)
		{
			Record[] unboundRecords;
			// Discards the out array of unbound records.
			return Unbind(clientId, key, out unboundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Removes a record binding for the specified record key.
		/// </summary>
		/// <param name="clientId">The client ID to unbind the record from.</param>
		/// <param name="key">The key of the record to unbind.</param>
		/// <param name="unboundRecords">All records that were unbound with the operation</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unbound
		/// from the record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully unbound.</returns>
		internal static bool Unbind(Guid clientId, string key, out Record[] unboundRecords, bool notifyClient = false, Guid? domainKey = null)
		{
			// A key-only record is enough, because unbinding never checks the value.
			return Unbind(clientId, new Record(key), out unboundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Removes a record binding for the specified record key.
		/// </summary>
		/// <param name="clientId">The client ID to unbind the record from.</param>
		/// <param name="record">The record to unbind. The value of the record is not checked and is not required.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unbound
		/// from the record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully unbound.</returns>
		internal static bool Unbind(Guid clientId, Record record, bool notifyClient = false, Guid? domainKey = null)
		{
			Record[] unboundRecords;
			// Discards the out array of unbound records.
			return Unbind(clientId, record, out unboundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Removes a record binding for the specified record key.
		/// </summary>
		/// <param name="clientId">The client ID to unbind the record from.</param>
		/// <param name="record">The record to unbind. The value of the record is not checked and is not required.</param>
		/// <param name="unboundRecords">All records that were unbound with the operation</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unbound
		/// from the record.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the record was successfully unbound.</returns>
		internal static bool Unbind(Guid clientId, Record record, out Record[] unboundRecords, bool notifyClient = false, Guid? domainKey = null)
		{
			// Wraps the record in a one-element batch for UnbindMany.
			return UnbindMany(clientId, new Record[] { record }, out unboundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Removes record bindings for the specified record keys.
		/// </summary>
		/// <param name="clientId">The client ID to unbind the record from.</param>
		/// <param name="records">The records to unbind.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unbound
		/// from the records.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the records were successfully unbound.</returns>
		internal static bool UnbindMany(Guid clientId, Record[] records, bool notifyClient = false, Guid? domainKey = null)
		{
			Record[] unboundRecords;
			// Discards the out array of unbound records.
			return UnbindMany(clientId, records, out unboundRecords, notifyClient, domainKey);
		}

		/// <summary>
		/// Removes record bindings for the specified record keys.
		/// </summary>
		/// <param name="clientId">The client ID to unbind the record from.</param>
		/// <param name="records">The records to unbind.</param>
		/// <param name="unboundRecords">All records that were unbound with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unbound
		/// from the records.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the records were successfully unbound.</returns>
		internal static bool UnbindMany(Guid clientId, Record[] records, out Record[] unboundRecords, bool notifyClient = false, Guid? domainKey = null)
		{
			// Same order of checks as BindMany, except that record values are not required.
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// A null or empty array is rejected before any record is inspected.
			if (records == null || records.Length < 1) { throw new ArgumentException("Please specify the record(s) to unbind."); }
			foreach (Record record in records)
			{
				// A null element in the array would throw a NullReferenceException here.
				if (String.IsNullOrEmpty(record.Key)) { throw new ArgumentException("Each record must specify a key."); }
			}
			// The manager fills in unboundRecords, which may hold fewer records than were
			// requested.
			bool success = RequestHandler.RequestManager.ServerUnbind(clientId, records, out unboundRecords, domainKey.Value);
			if (notifyClient)
			{
				// The notification reports the records the manager actually removed, not the
				// requested list.
				Message message = new Message(MetaChannels.Unbind) { Records = unboundRecords };
				// Sent even if the unbind failed; it uses the server notifier identity and no
				// bindings filter.
				RequestHandler.RequestManager.ServerNotify(new Notification[] { new Notification(clientId, message.ToJson(), "fm.server") }, Guid.Empty, domainKey.Value, null);
			}
			return success;
		}

		/// <summary>
		/// Subscribes the client to events on the given channel.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channel">The channel to subscribe.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully subscribed.</returns>
		internal static bool Subscribe(Guid clientId, string channel, bool notifyClient = false, Guid? domainKey = null)
		{
			string[] subscribedChannels;
			// Discards the list of subscribed channels.
			return Subscribe(clientId, channel, out subscribedChannels, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channel.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channel">The channel to subscribe.</param>
		/// <param name="subscribedChannels">All channels that were subscribed with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully subscribed.</returns>
		internal static bool Subscribe(Guid clientId, string channel, out string[] subscribedChannels, bool notifyClient = false, Guid? domainKey = null)
		{
			// Wraps the channel in a one-element array for the batch path.
			return SubscribeMany(clientId, new string[] { channel }, out subscribedChannels, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channels">The channels to subscribe.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully subscribed.</returns>
		internal static bool SubscribeMany(Guid clientId, String[] channels, bool notifyClient = false, Guid? domainKey = null)
		{
			String[] subscribedChannels;
			// Discards the list of subscribed channels.
			return SubscribeMany(clientId, channels, out subscribedChannels, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channels">The channels to subscribe.</param>
		/// <param name="subscribedChannels">All channels that were subscribed with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully subscribed.</returns>
		internal static bool SubscribeMany(Guid clientId, String[] channels, out String[] subscribedChannels, bool notifyClient = false, Guid? domainKey = null)
		{
			// Pass calls through to the "Many" overload that also accepts a tag.
			String tag;
			// A null tag means a subscription without a tag; the resulting tag is discarded.
			return SubscribeManyWithTag(clientId, channels, null, out subscribedChannels, out tag, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channel.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channel">The channel to subscribe.</param>
		/// <param name="tag">The tag to subscribe to on the specified channel.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully subscribed.</returns>
		internal static bool SubscribeWithTag(Guid clientId, string channel, string tag, bool notifyClient = false,  Guid? domainKey = null)
		{
			string[] subscribedChannels;
			string subscribedTag;
			// Discards the subscribed channels and the resulting tag.
			return SubscribeWithTag(clientId, channel, tag, out subscribedChannels, out subscribedTag, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channel.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channel">The channel to subscribe.</param>
		/// <param name="tag">The tag to subscribe to on the specified channel.</param>
		/// <param name="subscribedChannels">All channels that were subscribed with the operation.</param>
		/// <param name="subscribedTag">The specific tag that was subscribed to on the channel.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully subscribed.</returns>
		internal static bool SubscribeWithTag(Guid clientId, string channel, string tag, out string[] subscribedChannels, out string subscribedTag, bool notifyClient = false, Guid? domainKey = null)
		{
			// Wraps the single channel with its tag for the batch path.
			return SubscribeManyWithTag(clientId, new string[] { channel }, tag, out subscribedChannels, out subscribedTag, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channels">The channels to subscribe.</param>
		/// <param name="tag">The tag to subscribe to on the specified channels.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully subscribed.</returns>
		internal static bool SubscribeManyWithTag(Guid clientId, string[] channels, string tag, bool notifyClient = false, Guid? domainKey = null)
		{
			string[] subscribedChannels;
			string subscribedTag;
			// Discards the subscribed channels and the resulting tag.
			return SubscribeManyWithTag(clientId, channels, tag, out subscribedChannels, out subscribedTag, notifyClient, domainKey);
		}

		/// <summary>
		/// Subscribes the client to events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to subscribe to the channel.</param>
		/// <param name="channels">The channels to subscribe.</param>
		/// <param name="tag">The tag to subscribe to on the specified channels.</param>
		/// <param name="subscribedChannels">All channels that were subscribed with the operation.</param>
		/// <param name="subscribedTag">The specific tag that was subscribed to on the channels.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been subscribed
		/// to the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully subscribed.</returns>
		internal static bool SubscribeManyWithTag(Guid clientId, string[] channels, string tag, out string[] subscribedChannels, out string subscribedTag, bool notifyClient = false, Guid? domainKey = null)
		{
			// Individual channel names are not validated here; only the array as a whole is
			// checked.
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// Rejects a null or empty channel array before calling the manager.
			if (channels == null || channels.Length < 1) { throw new ArgumentException("Please specify the channel(s) to subscribe."); }
			// The manager returns which channels and which tag were actually applied, and those
			// values feed the notification.
			bool success = RequestHandler.RequestManager.ServerSubscribe(clientId, channels, tag, out subscribedChannels, out subscribedTag, domainKey.Value);
			if (notifyClient)
			{
				// The message carries the manager's resulting channels and tag, so the client sees
				// the state the server actually recorded.
				Message message = new Message(MetaChannels.Subscribe) { Channels = subscribedChannels, Tag = subscribedTag };
				// The notification goes out regardless of success, with the server notifier
				// identity and no bindings filter.
				RequestHandler.RequestManager.ServerNotify(new Notification[] { new Notification(clientId, message.ToJson(), "fm.server") }, Guid.Empty, domainKey.Value, null);
			}
			return success;
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channel">The channel to unsubscribe.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully unsubscribed.</returns>
		internal static bool Unsubscribe(Guid clientId, String channel, bool notifyClient = false, Guid? domainKey = null)
		{
			String[] unsubscribedChannels;
			// Discards the list of unsubscribed channels.
			return Unsubscribe(clientId, channel, out unsubscribedChannels, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channel">The channel to unsubscribe.</param>
		/// <param name="unsubscribedChannels">All channels that were unsubscribed with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully unsubscribed.</returns>
		internal static bool Unsubscribe(Guid clientId, String channel, out String[] unsubscribedChannels, bool notifyClient = false, Guid? domainKey = null)
		{
			// Wraps the channel in a one-element array.
			return UnsubscribeMany(clientId, new String[] { channel }, out unsubscribedChannels, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channels">The channels to unsubscribe.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully unsubscribed.</returns>
		internal static bool UnsubscribeMany(Guid clientId, String[] channels, bool notifyClient = false, Guid? domainKey = null)
		{
			String[] unsubscribedChannels;
			// Discards the list of unsubscribed channels.
			return UnsubscribeMany(clientId, channels, out unsubscribedChannels, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channels">The channels to unsubscribe.</param>
		/// <param name="unsubscribedChannels">All channels that were unsubscribed with the operation.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully unsubscribed.</returns>
		internal static bool UnsubscribeMany(Guid clientId, String[] channels, out String[] unsubscribedChannels, bool notifyClient = false, Guid? domainKey = null)
		{
			// Pass calls through to the "Many" overload that also accepts a tag.
			String tag;
			// A null tag is passed through, and the resulting tag is discarded.
			return UnsubscribeManyWithTag(clientId, channels, null, out unsubscribedChannels, out tag, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channel.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channel">The channel to unsubscribe.</param>
		/// <param name="tag">The tag to unsubscribe from on the channel.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully unsubscribed.</returns>
		internal static bool UnsubscribeWithTag(Guid clientId, String channel, string tag, bool notifyClient = false, Guid? domainKey = null)
		{
			String[] unsubscribedChannels;
			string unsubscribedTag;
			// Discards the unsubscribed channels and the resulting tag.
			return UnsubscribeWithTag(clientId, channel, tag, out unsubscribedChannels, out unsubscribedTag, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channel.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channel">The channel to unsubscribe.</param>
		/// <param name="tag">The tag to unsubscribe from on the channel.</param>
		/// <param name="unsubscribedChannels">All channels that were unsubscribed with the operation.</param>
		/// <param name="unsubscribedTag">The actual tag that was unsubscribed on the channel.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channel.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channel was successfully unsubscribed.</returns>
		internal static bool UnsubscribeWithTag(Guid clientId, String channel, string tag, out String[] unsubscribedChannels, out string unsubscribedTag, bool notifyClient = false, Guid? domainKey = null)
		{
			// Wraps the single channel with its tag for the batch path.
			return UnsubscribeManyWithTag(clientId, new String[] { channel }, tag, out unsubscribedChannels, out unsubscribedTag, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channels">The channels to unsubscribe.</param>
		/// <param name="tag">The tag to unsubscribe from on the channels.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully unsubscribed.</returns>
		internal static bool UnsubscribeManyWithTag(Guid clientId, String[] channels, string tag, bool notifyClient = false, Guid? domainKey = null)
		{
			String[] unsubscribedChannels;
			string unsubscribedTag;
			// Discards the unsubscribed channels and the resulting tag.
			return UnsubscribeManyWithTag(clientId, channels, tag, out unsubscribedChannels, out unsubscribedTag, notifyClient, domainKey);
		}

		/// <summary>
		/// Unsubscribes the client from events on the given channels.
		/// </summary>
		/// <param name="clientId">The ID of the client to unsubscribe from the channel.</param>
		/// <param name="channels">The channels to unsubscribe.</param>
		/// <param name="tag">The tag to unsubscribe from on the channels.</param>
		/// <param name="unsubscribedChannels">All channels that were unsubscribed with the operation.</param>
		/// <param name="unsubscribedTag">The actual tag that was unsubscribed on the channels.</param>
		/// <param name="notifyClient">Whether or not to send a notification to the client telling them that they've been unsubscribed
		/// from the channels.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>Whether or not the channels were successfully unsubscribed.</returns>
		internal static bool UnsubscribeManyWithTag(Guid clientId, String[] channels, string tag, out String[] unsubscribedChannels, out string unsubscribedTag, bool notifyClient = false, Guid? domainKey = null)
		{
			// Mirrors SubscribeManyWithTag: default domain, loaded check, non-empty channels,
			// manager call, then an optional notification.
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			if (channels == null || channels.Length < 1) { throw new ArgumentException("Please specify the channel(s) to unsubscribe."); }
			// The manager reports which channels and tag were actually removed.
			bool success = RequestHandler.RequestManager.ServerUnsubscribe(clientId, channels, tag, out unsubscribedChannels, out unsubscribedTag, domainKey.Value);
			if (notifyClient)
			{
				// The client is told the channels and tag that the manager reports as removed.
				Message message = new Message(MetaChannels.Unsubscribe) { Channels = unsubscribedChannels, Tag = unsubscribedTag };
				RequestHandler.RequestManager.ServerNotify(new Notification[] { new Notification(clientId, message.ToJson(), "fm.server") }, Guid.Empty, domainKey.Value, null);
			}
			return success;
		}

		/// <summary>
		/// Retrieves the client reference associated with the given client ID.
		/// </summary>
		/// <param name="clientId">The client ID of the client to retrieve.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client reference associated with the given client ID, or null if the client is not connected.</returns>
		internal static ClientReference GetClient(Guid clientId, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// Per the method's documentation, a client that is not connected yields null rather
			// than an exception.
			return RequestHandler.RequestManager.GetClient(clientId, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the number of clients that are connected to WebSync.
		/// </summary>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The number of clients that are connected to WebSync.</returns>
		internal static int GetClientCount(bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// When local is true the count covers only clients connected to this server instance.
			return RequestHandler.RequestManager.GetClientCount(local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the number of clients that are connected to WebSync and subscribed to the given channel.
		/// </summary>
		/// <param name="channel">The channel to compile the subscriber count for.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The number of clients that are connected to WebSync and subscribed to the given channel.</returns>
		internal static int GetSubscribedClientCount(string channel, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// The channel is passed straight to the manager without any null check here.
			return RequestHandler.RequestManager.GetSubscribedClientCount(channel, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the number of clients that are connected to WebSync and are bound to the specified record.
		/// </summary>
		/// <param name="record">The record to compile the bound client count for.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The number of clients that are connected to WebSync and bound to the specified record.</returns>
		internal static int GetBoundClientCount(Record record, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// The record is passed straight to the manager without any null check here.
			return RequestHandler.RequestManager.GetBoundClientCount(record, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the client IDs of the clients that are connected to WebSync.
		/// </summary>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client IDs of the clients that are connected to WebSync.</returns>
		internal static Guid[] GetClientIds(bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// When local is true only IDs of clients on this instance are returned.
			return RequestHandler.RequestManager.GetClientIds(local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the client references that are connected to WebSync.
		/// </summary>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client references that are connected to WebSync.</returns>
		internal static ClientReference[] GetClients(bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// When local is true only clients on this instance are returned.
			return RequestHandler.RequestManager.GetClients(local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the client IDs that are connected to WebSync and subscribed to the given channel.
		/// </summary>
		/// <param name="channel">The channel to compile the subscriber client IDs for.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client IDs that are connected to WebSync and subscribed to the given channel.</returns>
		internal static Guid[] GetSubscribedClientIds(string channel, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// The channel is passed straight to the manager without validation.
			return RequestHandler.RequestManager.GetSubscribedClientIds(channel, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the client references that are connected to WebSync and subscribed to the given channel.
		/// </summary>
		/// <param name="channel">The channel to compile the subscriber client references for.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client references that are connected to WebSync and subscribed to the given channel.</returns>
		internal static ClientReference[] GetSubscribedClients(string channel, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// The channel is passed straight to the manager without validation.
			return RequestHandler.RequestManager.GetSubscribedClients(channel, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the client IDs that are connected to WebSync and are bound to the specified record.
		/// </summary>
		/// <param name="record">The record to compile the bound client IDs for.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client IDs that are connected to WebSync and bound to the specified record.</returns>
		internal static Guid[] GetBoundClientIds(Record record, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// The record is passed straight to the manager without validation.
			return RequestHandler.RequestManager.GetBoundClientIds(record, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves the client references that are connected to WebSync and are bound to the specified record.
		/// </summary>
		/// <param name="record">The record to compile the bound client references for.</param>
		/// <param name="local">Whether or not to only return clients connected to the current server instance.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The client references that are connected to WebSync and bound to the specified record.</returns>
		internal static ClientReference[] GetBoundClients(Record record, bool local = false, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// The record is passed straight to the manager without validation.
			return RequestHandler.RequestManager.GetBoundClients(record, local, domainKey.Value);
		}

		/// <summary>
		/// Retrieves all channel subscriptions for the given client.
		/// </summary>
		/// <param name="clientId">The client ID to retrieve subscriptions for.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The channel subscriptions for the given client, if any.</returns>
		internal static Subscriptions GetSubscriptions(Guid clientId, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// Per the method's documentation, a client without subscriptions may yield nothing.
			return RequestManager.GetSubscriptions(clientId, domainKey.Value);
		}

		/// <summary>
		/// Retrieves all record bindings for the given client.
		/// </summary>
		/// <param name="clientId">The client ID to retrieve bindings for.</param>
		/// <param name="domainKey">The domain ID to associate with this operation. Pass null to use the default domain.</param>
		/// <returns>The record bindings for the given client.</returns>
		internal static Bindings GetBindings(Guid clientId, Guid? domainKey = null)
		{
			if (!domainKey.HasValue) { domainKey = Defaults.DomainKey; }
			if (!IsLoaded) { throw new InvalidOperationException(LastFatalMessage); }
			// Returns the manager's bindings for this client in the given domain.
			return RequestManager.GetBindings(clientId, domainKey.Value);
		}

		#endregion

		#region Listener Methods
		//-------------------------------------------------------------------------------------
		// Listener Methods

		/// <summary>
		/// Communicates with the request manager to process a state object and invokes a completed callback when it's done.
		/// </summary>
		/// <param name="state">The state object representing this request.</param>
		/// <param name="callback">The action to invoke when the request has been processed.</param>
		public static void ProcessState(State state, Action<Message[], Message[]> callback)
		{
			// When the handler is not loaded, the callback still runs exactly once with an error
			// response, so the async request still completes.
			if (!IsLoaded) {
				// Return error message synthesized from the status because we can't guarantee that the handler is loaded.
				callback.Invoke(null, new Message[] {
					MessageUtility.BuildIISExceptionResponse(new Exception(LastFatalMessage))
				});
				// Returns early so that a null RequestManager is never dereferenced.
				return;
			}

			// The manager may call the callback itself; if it throws, the catch below calls the
			// callback with an error response.
			try
			{
				RequestHandler.RequestManager.ProcessState(state, callback);
			}
			catch (Exception ex)
			{
				// The exception is logged and turned into an error response, so a failure still
				// completes the request instead of leaving it hanging.
				Logger.Log.Error("Could not process request.", ex);
				callback.Invoke(null, new Message[] {
					MessageUtility.BuildIISExceptionResponse(ex)
				});
			}
		}

		/// <summary>
		/// Helper to facilitate the asynchronous handling of incoming requests.
		/// </summary>
		/// <param name="context">The context that describes the request.</param>
		/// <param name="cb">The callback to invoke when the endpoint's processing is done.</param>
		/// <param name="extraData"></param>
		/// <returns>The asynchronous result to manage the request's lifetime.</returns>
		public static IAsyncResult BeginProcessHttpRequest(HttpContextBase context, AsyncCallback cb, Object extraData, SessionAccessLevel sessionAccessLevel)
		{
			// The result is created before any work, so the caller always gets an IAsyncResult
			// back, even after an exception.
			var result = new AsyncResult(context, cb, extraData);

			try
			{
				// Add CORS headers
				if (CrossOriginResourceSharing.RequiresCORSHeaders(context))
				{
					// CORS headers are added before any early return, so preflight and plain
					// responses both carry them.
					CrossOriginResourceSharing.AddCORSHeaders(context);
				}

				// Check for options response
				if (context.Request.HttpMethod == "OPTIONS")
				{
					// An OPTIONS preflight needs only the CORS headers, so the request completes
					// at once with no body.
					result.SetCompleted(true);
					return result;
				}

				// Check for post-message frame
				if (context.Request.QueryString["type"] == "pmf")
				{
					// A "pmf" query type returns the post-message frame HTML instead of processing
					// messages.
					result.WriteText(PostMessage.Frame, "text/html");
					result.SetCompleted(true);
					return result;
				}

				// Get content parameters
				byte[] contentBytes;
				string contentJson;
				// The content must be read here to tell a plain browser GET, which has no JSON content,
				// apart from a WebSync request sent with GET.
				NetworkParser.GetRequestContent(context.Request, out contentBytes, out contentJson);
				
				// Check whether or not to display the welcome message
				if (context.Request.HttpMethod == "GET" && String.IsNullOrEmpty(contentJson))
				{
					// Any exception from a custom response handler falls back to the built-in
					// response, so the welcome page never fails the request.
					string responseBody = "";
					try
					{
						// DefaultResponseHandler is never null because its setter replaces null
						// with the built-in response.
						responseBody = DefaultResponseHandler(context);
					}
					catch (Exception)
					{
						responseBody = GetDefaultResponse(context);
					}
					result.WriteText(responseBody, "text/html");
					result.SetCompleted(true);
					return result;
				}

				// Get other request parameters
				NameValueCollection requestHeaders = CallbackPolling.GetHeaders(context);
				WebSyncContext webSyncContext = new WebSyncContext(new WebSyncHttpContext(context));
				// The domain key and name come from the request headers, so every message in this
				// request belongs to one domain.
				Guid domainKey = webSyncContext.GetDomainKey(requestHeaders);
				string domainName = webSyncContext.GetDomainName(requestHeaders);
				
				// Build the state object and process the request
				State state = new State()
				{
					Context = webSyncContext,
					RequestHeaders = requestHeaders,
					SessionAccessLevel = sessionAccessLevel,
					DomainKey = domainKey,
					DomainName = domainName,
					RequestJson = contentJson,
					RequestBytes = contentBytes
				};

				// If the callback runs before ProcessState returns, the result is marked as
				// completed synchronously; once the flag is cleared below, later callbacks report
				// asynchronous completion.
				bool completedSynchronously = true;
				// The callback writes the messages and then completes the result; it must run
				// exactly once per request.
				ProcessState(state, (requests, responses) =>
				{
					result.WriteMessages(requests, responses);
					result.SetCompleted(completedSynchronously);
				});
				// Clearing the flag after ProcessState returns separates inline completion from
				// completion on another thread.
				completedSynchronously = false;
			}
			catch (Exception ex)
			{
				// An exception here is logged, and a request that the callback has not completed yet
				// is answered with the error reply, so it never hangs.
				Logger.Log.Error("Could not begin request.", ex);
				if (!result.IsCompleted)
				{
					result.WriteMessages(null, new Message[] { MessageUtility.BuildIISExceptionResponse(ex) });
					result.SetCompleted(true);
				}
			}

			return result;
		}

		#endregion

		#region IHttpAsyncHandler Methods

		/// <summary>
		/// Helper to facilitate the asynchronous cleanup of asynchronous responses.
		/// </summary>
		/// <param name="result">The result object issued by the <see cref="VALMEBEX.WebSync.Server.RequestHandler.BeginProcessHttpRequest"/> method.</param>
		public static void EndProcessHttpRequest(IAsyncResult result)
		{
			// Delegates to the shared end step, which does no work.
			RequestHandler.EndProcessRequestBase(result);
		}


		/// <summary>
		/// An optional hook; returning true suppresses WebSync processing and completes the request
		/// with no body.
		/// </summary>
		internal static Func<HttpContextBase, SessionAccessLevel, bool> BeginProcessRequestCallback
		{
			get; set;
		}

		internal static IAsyncResult BeginProcessRequestBase(HttpContextBase context, AsyncCallback cb, Object extraData, SessionAccessLevel sessionAccessLevel)
		{
			bool suppressRequest = false;
			// The delegate is copied into a local before the null check, so a concurrent change
			// cannot cause a null invocation.
			var callback = BeginProcessRequestCallback;
			if (callback != null)
			{
				suppressRequest = callback.Invoke(context, sessionAccessLevel);
			}
			// The request is completed asynchronously here, even though no work was done.
			if (suppressRequest)
			{
				var result = new AsyncResult(context, cb, extraData);
				result.SetCompleted(false);
				return result;
			}

			return RequestHandler.BeginProcessHttpRequest(context, cb, extraData, sessionAccessLevel);
		}

		internal static void EndProcessRequestBase(IAsyncResult result)
		{
		}

		/// <summary>
		/// Helper to facilitate the asynchronous handling of incoming requests.
		/// </summary>
		/// <param name="context">The context that describes the request.</param>
		/// <param name="cb">The callback to invoke when the endpoint's processing is done.</param>
		/// <param name="extraData"></param>
		/// <returns>The asynchronous result to manage the request's lifetime.</returns>
		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object extraData)
		{
			// The plain IHttpAsyncHandler entry point uses no session access.
			return RequestHandler.BeginProcessRequestBase(new HttpContextWrapper(context), cb, extraData, SessionAccessLevel.None);
		}

		/// <summary>
		/// Helper to facilitate the asynchronous cleanup of asynchronous responses.
		/// </summary>
		/// <param name="result">The result object issued by the <see cref="VALMEBEX.WebSync.Server.RequestHandler.BeginProcessHttpRequest"/> method.</param>
		public void EndProcessRequest(IAsyncResult result)
		{
			// Delegates to the shared end step, which does no work.
			RequestHandler.EndProcessRequestBase(result);
		}

		#endregion

		#region IHttpHandler Members

		/// <summary>
		/// Gets a value indicating whether another request can use the handler instance.
		/// </summary>
		[Obsolete("Use IsEndpoint")]
		public virtual bool IsReusable { get { return true; } }

		/// <summary>
		/// Synchronous processing is not supported; requests are handled by the asynchronous methods.
		/// </summary>
		/// <param name="context"><see cref="HttpContext"/></param>
		[Obsolete("Use VALMEBEX.WebSync.RequestHandler asynchronous actions (BeginProcessRequest and EndProcessRequest) to process a WebSync request.")]
		public virtual void ProcessRequest(HttpContext context) { return; /* Unsupported! Just skip. */ }

		#endregion

	}
}
