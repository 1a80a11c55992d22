/*
 * Turns a deserialized client request into protocol responses and runs the registered event
 * handlers around each operation. ProcessState handles publisher arrays, handshakes and connects
 * each on their own path, and groups runs of like client messages into batches. Each operation
 * goes through HandleSingleRequest or HandleMultipleRequests. These authorize against the
 * Provider, fire the Before event, call an operation-specific processor that talks to the
 * Provider, then fire the After event. Handler methods are registered at construction or through
 * RegisterEventMethod into a static map keyed by event type, which FireEvent reads, so a handler
 * only fires once it is registered. Server-side callers use the Server* entry points, which reuse
 * the same pipeline with a single synthesized message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Security;
using VALMEBEX.Server;
using VALMEBEX.Server.Logger;
using VALMEBEX.Server.Utilities;
using VALMEBEX.WebSync.Server.Configuration;
using System.Text.RegularExpressions;

namespace VALMEBEX.WebSync.Server
{
	using Log = VALMEBEX.Server.Logger.Log;

	/// <summary>
	/// The handler map is static, so every instance reads and fills the same registrations; client
	/// state is reached through the one Provider each instance holds.
	/// </summary>
	internal class RequestManager : Manager
	{
		#region Fields

		/// <summary>
		/// Store for clients, sessions, subscriptions, bindings and message delivery; the
		/// operations below read and change client state through calls on it. Set by the
		/// constructor, which rejects null.
		/// </summary>
		internal Provider Provider;

		// ========

		private int ReconnectInterval = BaseConfig<Config, ServerConfig>.Current.Server.ReconnectInterval;

		/// <summary>
		/// Like the reconnect interval above, copied from the current configuration when the
		/// instance is created, so this instance does not see later configuration changes.
		/// </summary>
		private bool AllowPublishers = BaseConfig<Config, ServerConfig>.Current.Server.AllowPublishers;

		// ========
		
		public static ConnectionType[] SupportedConnectionTypes = new[] { ConnectionType.LongPolling, ConnectionType.Streaming };

		/// <summary>
		/// Protocol version string put into each successful handshake response built by
		/// HandshakeProcessor.
		/// </summary>
		private static string BayeuxVersion = "1.0";

		// ========
		
		private static Hashtable EventMethodInfosMapping = new Hashtable();

		#endregion

		#region Constructors

		/// <summary>
		/// Passes the listed names to CacheMethods and registers each method it hands back as an
		/// event handler. Because the handler map is static, a second instance registers again, and
		/// the equivalence check in RegisterEventMethodCallback keeps a repeated method from being
		/// added twice.
		/// </summary>
		internal RequestManager( Provider provider )
		{
			if ( provider == null )
				throw new ArgumentNullException( "provider" );

			Provider = provider;

			CacheMethods( BaseConfig<Config, ServerConfig>.Current, new[] {
				"VALMEBEX.WebSync",
				"VALMEBEX.WebSync.AzureCaching",
				"VALMEBEX.WebSync.Proxy",
				"VALMEBEX.WebSync.Server",
				"VALMEBEX.WebSync.SqlServer"
			}, methodInfo => {
				RegisterEventMethod(methodInfo);
			});
		}

		#endregion

		#region ========

		/// <summary>
		/// Reports through callback, whose first argument is the request messages (null when
		/// parsing failed or the body was empty) and whose second is the responses to send. A
		/// connect that is held open reports later from its wait request instead of before this
		/// method returns.
		/// </summary>
		internal void ProcessState( State state, Action<Message[], Message[]> callback )
		{
			// ==== Deserialize the request
			
			Message[] messages;
			Publication[] publications;
			Notification[] notifications;

			// The branches below check publications first, then notifications, then the plain
			// message array, so if more than one were set only the first in that order would be
			// handled. A parse failure answers with a single failure response.
			if ( !RequestParser.DeserializeMessages( state.RequestJson, state.RequestBytes, out messages, out publications, out notifications ) )
			{
				callback( null, new[] { MessageUtility.BuildDeserializationFailureResponse() } );
				return;
			}

			// ==== Check for an empty array

			if ( messages == null && publications == null && notifications == null )
			{
				// All three outputs null means the body held nothing to act on, answered with one
				// empty-request response.
				callback( null, new[] { MessageUtility.BuildEmptyRequestResponse() } );
				return;
			}

			// ==== Set endpoint

			RequestHandler.IsEndpoint = true;

			// ==== Handle a publication or notification array

			if ( publications != null )
			{
				// Publisher arrays bypass the client batch path. When publishers are not allowed,
				// each entry gets its own refusal built from that entry's channel and extensions,
				// and nothing is published.
				if ( !AllowPublishers )
				{
					callback( Publication.ToMessages( publications ), publications.ToList().ConvertAll( x => MessageUtility.BuildPublisherNotAllowedResponse( x.Channel, x.Extensions ) ).ToArray() );
					return;
				}
				// Timestamps are stamped from the server's UTC clock only once the publications
				// will actually be processed.
				foreach ( Publication publication in publications )
					publication.Timestamp = DateTime.UtcNow;
				// PublisherPublish uses the Publisher event source, which skips client
				// authorization in HandleMultipleRequests.
				callback( Publication.ToMessages( publications ), PublisherPublish( publications, state ) );
				return;
			}

			if ( notifications != null )
			{
				if ( !AllowPublishers )
				{
					// Notifications have no channel of their own, so refusals are reported on the
					// notify meta channel.
					callback( Notification.ToMessages( notifications ), notifications.ToList().ConvertAll( x => MessageUtility.BuildPublisherNotAllowedResponse( MetaChannels.Notify, x.Extensions ) ).ToArray() );
					return;
				}
				foreach ( Notification notification in notifications )
					notification.Timestamp = DateTime.UtcNow;
				callback( Notification.ToMessages( notifications ), PublisherNotify( notifications, state ) );
				return;
			}

			// ==== Batch processing...

			foreach ( Message message in messages )
			{
				// First pass: a handshake or connect anywhere in the array takes over the request
				// and only that message is answered; the others get no response. This pass also
				// stamps the timestamp on each message it reaches, and the second pass sets none
				// of its own.
				RequestType requestType = MessageUtility.DetectRequestType( message );
				message.Timestamp = DateTime.UtcNow;

				// ==== Handle a handshake request

				if ( requestType == RequestType.Handshake )
				{
					callback( new[] { message }, new[] { ClientHandshake( message, state ) } );
					return;
				}

				// ==== Handle a connect request

				if ( requestType == RequestType.Connect )
				{
					// A state with Exclusive session access gets a refusal response instead of a
					// held connection.
					if ( state.SessionAccessLevel == SessionAccessLevel.Exclusive )
					{
						callback( new[] { message }, new[] { MessageUtility.BuildExclusiveConnectResponse( message.ClientId, message.Extensions, message.Id ) } );
						return;
					}
					// ClientConnect returns null once the request is queued to wait. The reply
					// then comes through callback from the wait request, so none is sent here.
					var response = ClientConnect( message, state, callback );
					if ( response != null )
						callback( new[] { message }, new[] { response } );
					return;
				}
			}

			// ==== Process batch...

			var responses = new List<Message>( messages.Length );

			// Second pass: walks the array once and turns each run of consecutive messages of the
			// same type into one batch, so responses keep request order. Example: Subscribe,
			// Subscribe, Publish, Subscribe becomes three calls: one with two subscribes, one
			// publish, then one subscribe.
			for ( int idx = 0; idx < messages.Length; idx++ )
			{
				Message message = messages[ idx ];
				RequestType requestType = MessageUtility.DetectRequestType( message );

				switch ( requestType )
				{
					case RequestType.Disconnect:
						// Disconnects are handled one message at a time, never batched.
						responses.Add( ClientDisconnect( message, state ) );
						continue;

					case RequestType.Bind:
					case RequestType.Unbind:
					case RequestType.Subscribe:
					case RequestType.Unsubscribe:
					case RequestType.Publish:
					case RequestType.Notify:
					case RequestType.Service:
						var batch = new List<Message>();
						// The inner loop advances the same idx. When it hits a different type it
						// steps back one, so the outer loop's increment lands on that message. If
						// the run reaches the end, idx equals the length and the outer increment
						// ends the loop.
						for ( ; idx < messages.Length; idx++ )
						{
							if ( MessageUtility.DetectRequestType( messages[ idx ] ) == requestType )
								batch.Add( messages[ idx ] );
							else
							{
								idx--;
								break;
							}
						}
						switch ( requestType )
						{
							case RequestType.Bind:
								responses.AddRange( ClientBind( batch.ToArray(), state ) );
								continue;

							case RequestType.Unbind:
								responses.AddRange( ClientUnbind( batch.ToArray(), state ) );
								continue;

							case RequestType.Subscribe:
								responses.AddRange( ClientSubscribe( batch.ToArray(), state ) );
								continue;

							case RequestType.Unsubscribe:
								responses.AddRange( ClientUnsubscribe( batch.ToArray(), state ) );
								continue;

							case RequestType.Publish:
								responses.AddRange( ClientPublish( batch.ToArray(), state ) );
								continue;

							case RequestType.Notify:
								responses.AddRange( ClientNotify( batch.ToArray(), state ) );
								continue;

							case RequestType.Service:
								responses.AddRange( ClientService( batch.ToArray(), state ) );
								continue;
						}
						break;
				}

				// Any other request type is logged and gets no response entry, so the response
				// array can be shorter than the request array.
				Log.Error( "Unknown request type: " + Enum.GetName( typeof( RequestType ), requestType ) );
			}

			// ========

			callback( messages, responses.ToArray() );
		}

		#endregion

		#region ========

		/// <summary>
		/// Authorizes each request independently. The result is aligned by index with requests: it
		/// holds null where a request passed and an error response where it failed, and
		/// clientReferences is filled only for passing entries.
		/// </summary>
		private Message[] Authorize( Message[] requests, Guid domainKey, EventSource eventSource, out ClientReference[] clientReferences )
		{
			Message[] responses = new Message[ requests.Length ];
			clientReferences = new ClientReference[ requests.Length ];
			for ( int idx = 0; idx < requests.Length; idx++ )
				// ==== Attempt to validate client ID and session ID...
				responses[ idx ] = Authorize( requests[ idx ], domainKey, eventSource, out clientReferences[ idx ] );
			return responses;
		}

		/// <summary>
		/// Returns null on success and sets clientReference; any non-null return is the error to
		/// send back, with clientReference null. Client requests are checked with their session ID
		/// unless the security extension is disabled. Server requests are checked by client ID, and
		/// the provider supplies the session ID.
		/// </summary>
		private Message Authorize( Message request, Guid domainKey, EventSource eventSource, out ClientReference clientReference )
		{
			// ==== Ensure a client ID has been specified

			if ( request.ClientId == null )
			{
				clientReference = null;
				return MessageUtility.BuildNoClientIdResponse( request.BayeuxChannel, request.Extensions, request.Id );
			}

			// ==== Attempt to authorize the request

			Bindings bindings = null;
			Subscriptions subscriptions = null;

			if ( eventSource == EventSource.Client )
			{
				// The RequestHandler switch decides whether client requests must prove their
				// session as well as their client ID.
				bool securityEnabled = !RequestHandler.DisableSecurityExtension;
				if ( securityEnabled )
				{
					// ==== Ensure a session ID has been specified

					if ( request.SessionId == null )
					{
						clientReference = null;
						return MessageUtility.BuildNoSessionIdResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id );
					}

					// ==== Attempt to validate client ID and session ID

					if ( !Provider._AuthorizeClientRequest( request.ClientId.Value, request.SessionId.Value, domainKey, out bindings, out subscriptions ) )
					{
						clientReference = null;
						return MessageUtility.BuildInvalidClientOrSessionIdResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id );
					}
				}
				else
				{
					// Without the security extension, any session ID the client sent is
					// overwritten, so the session is never taken from the request.
					request.SessionId = Guid.Empty;

					// ==== Attempt to validate client ID and session ID

					if ( !Provider._AuthorizeClientRequest( request.ClientId.Value, domainKey, out bindings, out subscriptions ) )
					{
						clientReference = null;
						return MessageUtility.BuildInvalidClientOrSessionIdResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id );
					}
				}
			}
			else
			{
				// ==== Attempt to validate server ID...

				Guid? sessionId;
				if ( !Provider._AuthorizeServerRequest( request.ClientId.Value, domainKey, out sessionId, out bindings, out subscriptions ) )
				{
					clientReference = null;
					return MessageUtility.BuildInvalidClientOrSessionIdResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id );
				}
				// The session ID returned by the provider is written onto the request, so later
				// steps and processors read it from the message.
				request.SessionId = sessionId;
			}

			// ========

			clientReference = new ClientReference( request.ClientId.Value, request.SessionId.Value, domainKey, bindings, subscriptions );

			// Null signals success to both callers, which treat null slots as requests still to
			// process.
			return null;
		}

		// ====

		private static Record[] ValidateRecords( Record[] records )
		{
			// Null becomes an empty array, so processors can test Length without a null check.
			if ( records == null )
				return new Record[0];

			// Keyed by Record.Key, so duplicates collapse and the last valid record with a given
			// key wins; invalid records are dropped silently. Example: valid records with keys a,
			// b, a leave two records, with the second a replacing the first.
			Dictionary<string, Record> recordMap = new Dictionary<string, Record>();
			string message;

			foreach ( Record record in records )
				if ( Extensible.ValidateRecord( record, out message ) )
					recordMap[ record.Key ] = record;

			return recordMap.Values.ToArray();
		}

		private static string[] ValidateChannels( string[] channels )
		{
			if ( channels == null )
				return new string[0];

			// Same cleanup for channels: invalid names are dropped and duplicates collapse, so /a
			// given twice yields one channel.
			HashSet<string> channelSet = new HashSet<string>();
			string message;

			foreach ( string channel in channels )
				if ( Extensible.ValidateChannel( channel, out message ) )
					channelSet.Add( channel );

			return channelSet.ToArray();
		}

		// ====

		internal bool ServerBind( Guid clientId, Record[] records, out Record[] boundRecords, Guid domainKey )
		{
			// Wraps the server call in one synthesized bind message and runs it through the full
			// pipeline with the Server source and no request state, so Before and AfterBind
			// handlers fire and the client must pass server authorization. The domain key is
			// passed by reference to a local copy that is not returned.
			Message[] messages = new[] { new Message( MetaChannels.Bind )
			                             	{
			                             		ClientId = clientId,
			                             		Records = records,
			                             		Timestamp = DateTime.UtcNow
			                             	} };
			Message response = Bind( EventSource.Server, null, ref messages, ref domainKey )[ 0 ];

			// Only element 0 is read because one message was sent. The records reported back are
			// those in the response, which can be the validated, deduplicated list rather than the
			// input.
			boundRecords = response.Records;
			return response.Successful;
		}

		internal bool ServerUnbind( Guid clientId, Record[] records, out Record[] unboundRecords, Guid domainKey )
		{
			// Mirror of ServerBind for removing records.
			Message[] messages = new[] { new Message( MetaChannels.Unbind )
			                             	{
			                             		ClientId = clientId,
			                             		Records = records,
			                             		Timestamp = DateTime.UtcNow
			                             	} };
			Message response = Unbind( EventSource.Server, null, ref messages, ref domainKey )[ 0 ];

			unboundRecords = response.Records;
			return response.Successful;
		}

		internal bool ServerSubscribe( Guid clientId, string[] channels, string tag, out string[] subscribedChannels, out string subscribedTag, Guid domainKey )
		{
			// Same pattern as ServerBind, with a tag added. Channels are filtered and deduplicated
			// before the provider sees them, and the channels and tag reported back come from the
			// response.
			Message[] messages = new[] { new Message( MetaChannels.Subscribe )
			                             	{
			                             		ClientId = clientId,
			                             		Channels = channels,
			                             		Tag = tag,
			                             		Timestamp = DateTime.UtcNow
			                             	} };
			Message response = Subscribe( EventSource.Server, null, ref messages, ref domainKey )[ 0 ];

			subscribedChannels = response.Channels;
			subscribedTag = response.Tag;
			return response.Successful;
		}

		internal bool ServerUnsubscribe( Guid clientId, string[] channels, string tag, out string[] unsubscribedChannels, out string unsubscribedTag, Guid domainKey )
		{
			Message[] messages = new[] { new Message( MetaChannels.Unsubscribe )
			                             	{
			                             		ClientId = clientId,
			                             		Channels = channels,
			                             		Tag = tag,
			                             		Timestamp = DateTime.UtcNow
			                             	} };
			Message response = Unsubscribe( EventSource.Server, null, ref messages, ref domainKey )[ 0 ];

			unsubscribedChannels = response.Channels;
			unsubscribedTag = response.Tag;
			return response.Successful;
		}

		/// <summary>
		/// publisherId may be null and becomes the sender ID on each message; timestamps are set
		/// here because server publications skip ProcessState's stamping.
		/// </summary>
		internal Publication[] ServerPublish( Publication[] publications, Guid? publisherId, Guid domainKey, Bindings bindings )
		{
			Message[] requests = Publication.ToMessages( publications );
			foreach ( Message message in requests )
			{
				message.ClientId = publisherId;
				message.Timestamp = DateTime.UtcNow;
			}
			// Publish sees the Server source, so HandleMultipleRequests skips authorization and
			// builds unverified client references from publisherId and the given bindings. The
			// responses come back in request order and are converted back to publications.
			Message[] responses = Publish( EventSource.Server, null, bindings, ref requests, ref domainKey );
			return Publication.FromMessages( responses );
		}

		internal Notification[] ServerNotify( Notification[] notifications, Guid? notifierId, Guid domainKey, Bindings bindings )
		{
			// Same flow as ServerPublish, for direct notifications to single clients.
			Message[] requests = Notification.ToMessages( notifications );
			foreach ( Message message in requests )
			{
				message.ClientId = notifierId;
				message.Timestamp = DateTime.UtcNow;
			}
			Message[] responses = Notify( EventSource.Server, null, bindings, ref requests, ref domainKey );
			return Notification.FromMessages( responses );
		}

		// ====

		private Message[] PublisherPublish( Publication[] publications, State state )
		{
			// Publisher requests carry no authorized client, so HandleMultipleRequests builds
			// unverified client references from the message IDs instead of authorizing.
			Message[] requests = Publication.ToMessages( publications );
			Guid domainKey = state.DomainKey;
			Message[] responses = Publish( EventSource.Publisher, state, null, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] PublisherNotify( Notification[] notifications, State state )
		{
			Message[] requests = Notification.ToMessages( notifications );
			Guid domainKey = state.DomainKey;
			Message[] responses = Notify( EventSource.Publisher, state, null, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		// ====

		private Message ClientHandshake( Message request, State state )
		{
			// State.DomainKey cannot be passed by ref, so each wrapper of this kind copies it to a
			// local, runs the operation, and writes the local back to the state.
			Guid domainKey = state.DomainKey;
			Message response = Handshake( EventSource.Client, state, ref request, ref domainKey );
			state.DomainKey = domainKey;
			return response;
		}

		private Message ClientDisconnect( Message request, State state )
		{
			Guid domainKey = state.DomainKey;
			Message response = Disconnect( EventSource.Client, state, ref request, ref domainKey );
			state.DomainKey = domainKey;
			return response;
		}

		private Message[] ClientBind( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Bind( EventSource.Client, state, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] ClientUnbind( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Unbind( EventSource.Client, state, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] ClientSubscribe( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Subscribe( EventSource.Client, state, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] ClientUnsubscribe( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Unsubscribe( EventSource.Client, state, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] ClientPublish( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Publish( EventSource.Client, state, null, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] ClientNotify( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Notify( EventSource.Client, state, null, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message[] ClientService( Message[] requests, State state )
		{
			Guid domainKey = state.DomainKey;
			Message[] responses = Service( EventSource.Client, state, ref requests, ref domainKey );
			state.DomainKey = domainKey;
			return responses;
		}

		private Message ClientConnect( Message request, State state, Action<Message[], Message[]> callback )
		{
			// ==== If request is a connect message and is failing, there is no need to stream

			Guid domainKey = state.DomainKey;
			// Connect runs authorization, BeforeStream and ConnectProcessor. It returns null only
			// when all of them pass, which is the signal to hold the request open. args is kept so
			// AfterStream can run later with the same arguments.
			Message response = Connect( EventSource.Client, state, ref request, ref domainKey, out WebSyncEventArgs args );
			state.DomainKey = domainKey;

			if ( response == null )
			{
				// An acknowledgement of false re-adds the messages already picked up for this
				// client; true or a missing value removes them.
				bool? acknowledge = request.Acknowledgement;

				// ==== If client timed-out last time...

				if ( acknowledge == false )
					Provider._ReaddPickedUpMessages( request.ClientId.Value, domainKey );
				else
					Provider._RemovePickedUpMessages( request.ClientId.Value, domainKey );

				// ==== Streaming is required, queue request...

				try
				{
					// ==== Queue a new wait request object for handling later

					var waitRequest = new WaitRequest( request.ClientId.Value, request.SessionId.Value, state, request.Extensions, request.Id, request.Timestamp.Value,
						responses => {
							// ==== Run AfterStream event...
							RunAfterEvent( EventType.AfterStream, args, responses );
							// When the wait request completes, AfterStream runs on the delivered
							// responses before they reach the caller, and this happens apart from
							// this method's own return.
							callback( new[] { request }, responses );
						} );

					// Exceptions while building or queueing the wait request are only logged, and
					// the null response is still returned.
					Provider.QueueWaitRequest( waitRequest );
				}
				catch ( Exception ex )
				{
					Log.Error( "Unknown connect error.", ex );
				}
			}

			return response;
		}

		// ====

		private Message HandleSingleRequest( EventSource eventSource, EventType eventTypeBefore, EventType eventTypeAfter, State state, bool verifyExists, Bindings bindings, ref Message request, ref Guid domainKey, Func<WebSyncEventArgs, Message> process, out WebSyncEventArgs args )
		{
			// Shared single-message pipeline. It authorizes the request or builds an unverified
			// client reference, marks the request successful, and runs the Before event, stopping
			// if a handler marked the request failed. It then calls process and runs the After
			// event only for a non-null, successful response. A null from process passes through
			// with no After event, which Connect uses to defer AfterStream.
			ClientReference client;

			// ==== Authorize request if required...

			if ( verifyExists )
			{
				var authorizeResponse = Authorize( request, domainKey, eventSource, out client );
				if ( authorizeResponse != null )
				{
					args = null;
					return authorizeResponse;
				}
			}
			else
				client = new ClientReference( request.ClientId ?? Guid.Empty, request.SessionId ?? Guid.Empty, domainKey, bindings ?? new Bindings(), new Subscriptions() );

			// Handlers reject a request by setting Successful to false, so it starts as true
			// before the Before event.
			request.Successful = true;

			// ==== Create WebSync event args...

			args = new WebSyncEventArgs {
				DomainKey = domainKey,
				DomainName = state?.DomainName,
				Context = state?.Context,
				RequestHeaders = state?.RequestHeaders,
				Source = eventSource,
				Forced = false,
				Client = new WebSyncClientReference( client )
			};

			// ==== Run BeforeXXXXXX event...

			RunBeforeEvent( eventTypeBefore, args, new[] { request } );

			// The handler's Error text, which FireEvent fills with a default when it is left
			// empty, goes into the failure response.
			if ( !request.Successful )
				return MessageUtility.BuildBeforeEventFailureResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id, request.Error );

			// ==== Process request and exceptions...

			Message response;
			try
			{
				args.Message = request;
				// Exceptions from the processor become an error response instead of propagating,
				// and that response skips the After event.
				response = process.Invoke( args );
			}
			catch ( Exception ex )
			{
				Log.Error( "An exception was encountered while handling the request.", ex );
				return MessageUtility.BuildExceptionResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id, ex );
			}

			if ( response == null )
				return null;

			// ==== If response is unsuccessful, return immediately...

			if ( !response.Successful )
				return response;

			// ==== Run AfterXXXXXX event...

			RunAfterEvent( eventTypeAfter, args, new[] { response } );
			if ( !response.Successful )
			{
				MessageUtility.ModifyAfterEventFailureResponse( response );
				Log.Warn( "Setting Successful to `false` in an After event can cause unexpected behaviour." );
			}

			// ==== Return response...

			return response;
		}

		/// <summary>
		/// Batch version of the pipeline. responses stays index-aligned with requests, and null
		/// means still pending. Example: three requests with the second failing authorization give
		/// [null, error, null]; validRequests is [r0, r2], the Before event sees those two, and
		/// process fills slots 0 and 2.
		/// </summary>
		private Message[] HandleMultipleRequests( EventSource eventSource, EventType eventTypeBefore, EventType eventTypeAfter, State state, bool verifyExists, Bindings bindings, ref Message[] requests, ref Guid domainKey, Func<WebSyncEventArgs, Message> process, out WebSyncEventArgs args )
		{
			ClientReference[] clients;
			Message[] responses;

			// ==== Authorize requests if required...

			if ( verifyExists )
				responses = Authorize( requests, domainKey, eventSource, out clients );
			else
			{
				// Without verification, each request gets an unverified reference carrying its own
				// IDs, with missing IDs defaulted, and the given bindings or a new empty set.
				clients = new ClientReference[ requests.Length ];
				responses = new Message[ requests.Length ];
				for ( int idx = 0; idx < clients.Length; idx++ )
					clients[ idx ] = new ClientReference( requests[ idx ].ClientId ?? Guid.Empty, requests[ idx ].SessionId ?? Guid.Empty, domainKey, bindings ?? new Bindings(), new Subscriptions() );
			}

			// Every request is marked successful so handlers can flag rejections, including
			// requests that failed authorization. Those are skipped later because their slot
			// already holds a response.
			foreach ( Message request in requests )
				request.Successful = true;

			// ==== Create WebSync event args...

			args = new WebSyncEventArgs {
				DomainKey = domainKey,
				DomainName = state?.DomainName,
				Context = state?.Context,
				RequestHeaders = state?.RequestHeaders,
				Source = eventSource,
				Forced = false,
				Client = new WebSyncClientReference( clients[ 0 ] )
			};

			// ==== If no authorized requests remain, return immediately

			Message[] validRequests = new Message[ responses.Count( x => x == null ) ];
			// When every request failed authorization, their errors are returned without firing
			// any event.
			if ( validRequests.Length == 0 )
				return responses;

			// ==== Wrap up authorized requests...

			for ( int idxR = 0, idx = 0; idxR < responses.Length; idxR++ )
				if ( responses[ idxR ] == null )
					validRequests[ idx++ ] = requests[ idxR ];

			// ==== Run BeforeXXXXXX event...

			RunBeforeEvent( eventTypeBefore, args, validRequests );

			// ==== Process requests and exceptions...

			for ( int idxR = 0; idxR < requests.Length; idxR++ )
			{
				// One args object serves the whole batch and names only the first request's
				// client; only args.Message changes from request to request.
				Message response = responses[ idxR ];
				if ( response != null )
					continue;

				Message request = requests[ idxR ];
				// A request that a Before handler marked failed gets a failure response and is not
				// processed.
				if ( !request.Successful )
				{
					responses[ idxR ] = MessageUtility.BuildBeforeEventFailureResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id, request.Error );
					continue;
				}

				try
				{
					args.Message = request;
					responses[ idxR ] = process.Invoke( args );
				}
				catch ( Exception ex )
				{
					Log.Error( "An exception was encountered while handling the request.", ex );
					responses[ idxR ] = MessageUtility.BuildExceptionResponse( request.ClientId, request.BayeuxChannel, request.Extensions, request.Id, ex );
				}
			}

			// ==== Wrap up successful responses...

			Message[] successfulResponses = new Message[ responses.Count( x => x.Successful ) ];
			// The After event runs once, over just the successful responses, and is skipped if
			// none succeeded. Every slot must hold a response here, because Count reads Successful
			// on each entry.
			if ( successfulResponses.Length == 0 )
				return responses;

			// ==== Get all successful responses...

			for ( int idxR = 0, idx = 0; idxR < responses.Length; idxR++ )
				if ( responses[ idxR ].Successful )
					successfulResponses[ idx++ ] = responses[ idxR ];

			// ==== Run AfterXXXXXX event...

			RunAfterEvent( eventTypeAfter, args, successfulResponses );

			// ==== Return responses...

			return responses;
		}

		// ====

		private void RunBeforeEvent( EventType eventType, WebSyncEventArgs args, Message[] requests )
		{
			// ==== Fire relevant static methods with an EventAttribute...

			FireEvent( eventType, args, requests );
		}

		/// <summary>
		/// After handlers see responses whose operation has already reached the provider, so
		/// setting Successful to false cannot undo it. Such responses are rewritten by
		/// MessageUtility and a warning is logged.
		/// </summary>
		private void RunAfterEvent( EventType eventType, WebSyncEventArgs args, Message[] responses )
		{
			// ==== Fire relevant static methods with an EventAttribute...

			FireEvent( eventType, args, responses );

			// ==== Check for modified success value

			foreach ( Message response in responses )
			{
				if ( !response.Successful )
				{
					MessageUtility.ModifyAfterEventFailureResponse( response );
					Log.Warn( "Setting Successful to `false` in an After event can cause unexpected behaviour." );
				}
			}
		}

		// ====

		internal static void RaiseForcedDisconnect( WebSyncClientReference client, EventSource eventSource )
		{
			// Replays the events of a disconnect without calling the provider: BeforeDisconnect,
			// then Before and AfterUnsubscribe for each subscription, one Before and AfterUnbind
			// covering all bindings, and AfterDisconnect last. Every event is marked Forced and
			// carries no HTTP context or headers, and handler results are not checked.
			WebSyncEventArgs args = new WebSyncEventArgs { Forced = true, Client = client, DomainKey = client.DomainKey, Context = null, RequestHeaders = null, Source = eventSource };

			// ==== Raise BeforeDisconnect event

			Message message = new Message( MetaChannels.Disconnect )
			{
				ClientId = client.ClientId,
				SessionId = client.SessionId,
				Successful = true,
				Timestamp = DateTime.UtcNow
			};
			FireEvent( EventType.BeforeDisconnect, args, new[] { message } );

			if ( client.Subscriptions != null )
			{
				// ==== Raise BeforeUnsubscribe events

				foreach ( Subscription subscription in client.Subscriptions )
				{
					// Each subscription gets fresh args, so changes a handler makes to them do not
					// carry over to the next subscription's events.
					WebSyncEventArgs subscriptionArgs = new WebSyncEventArgs { Forced = true, Client = client, DomainKey = client.DomainKey, Context = null, RequestHeaders = null, Source = eventSource };

					Message submessage = new Message( MetaChannels.Unsubscribe )
					{
						ClientId = client.ClientId,
						SessionId = client.SessionId,
						Channels = new[] { subscription.Channel },
						Tag = subscription.Tag,
						Successful = true,
						Timestamp = DateTime.UtcNow
					};
					FireEvent( EventType.BeforeUnsubscribe, subscriptionArgs, new[] { submessage } );

					// ==== Raise AfterUnsubscribe event

					Message subresponse = MessageUtility.BuildUnsubscribeResponse( submessage.ClientId, submessage.Channels, true, null, null, submessage.Extensions, null, DateTime.UtcNow );
					FireEvent( EventType.AfterUnsubscribe, subscriptionArgs, new[] { subresponse } );
				}
			}

			if ( client.Bindings != null )
			{
				// ==== Raise BeforeUnbind events

				Record[] records = client.Bindings.ToArray();

				// All bindings are reported together in one unbind message, not one message per
				// record.
				WebSyncEventArgs bindingArgs = new WebSyncEventArgs { Forced = true, Client = client, DomainKey = client.DomainKey, Context = null, RequestHeaders = null, Source = eventSource };

				Message submessage = new Message( MetaChannels.Unbind )
				{
					ClientId = client.ClientId,
					SessionId = client.SessionId,
					Records = records,
					Successful = true,
					Timestamp = DateTime.UtcNow
				};
				FireEvent( EventType.BeforeUnbind, bindingArgs, new[] { submessage } );

				// ==== Raise AfterUnbindEvent event

				Message subresponse = MessageUtility.BuildUnbindResponse( submessage.ClientId, submessage.Records, true, null, null, submessage.Extensions, null, submessage.Timestamp );
				FireEvent( EventType.AfterUnbind, bindingArgs, new[] { subresponse } );
			}

			// ==== Raise AfterDisconnect event

			Message response = MessageUtility.BuildDisconnectResponse( message.ClientId, true, null, message.Extensions, null, DateTime.UtcNow );
			FireEvent( EventType.AfterDisconnect, args, new[] { response } );
		}

		/// <summary>
		/// Handshakes use the Connect event types and skip authorization because the client has no
		/// ID yet. Afterwards, a request naming a previous client and session disconnects that old
		/// client, but only if it still exists and its session matches. Forced-disconnect events
		/// are raised only when the provider confirms the disconnect. This check runs whatever the
		/// handshake's outcome.
		/// </summary>
		private Message Handshake( EventSource eventSource, State state, ref Message request, ref Guid domainKey )
		{
			// ==== Handle event and return appropriate response...

			Message response = HandleSingleRequest( eventSource, EventType.BeforeConnect, EventType.AfterConnect, state, false, null, ref request, ref domainKey, HandshakeProcessor, out WebSyncEventArgs _ );

			// ==== Check for reconnect...

			if ( request.LastClientId != null && request.LastSessionId != null )
			{
				// ==== Check validity of previous client...

				ClientReference clientReference = Provider._GetClient( request.LastClientId.Value, false, domainKey );
				if ( clientReference != null )
				{
					// ==== Disconnect...

					if ( clientReference.SessionId == request.LastSessionId.Value )
						if ( Provider._DisconnectClient( clientReference.ClientId, clientReference.SessionId, clientReference.DomainKey ) )
							RaiseForcedDisconnect( new WebSyncClientReference( clientReference ), EventSource.Client );
				}
			}

			// ==== Return response...

			return response;
		}

		/// <summary>
		/// Keeps the connection types both sides support, in the server's order; a client offering
		/// Streaming plus an unknown type gets just Streaming. A missing list throws, which
		/// HandleSingleRequest turns into an exception response. No overlap fails without creating
		/// a client.
		/// </summary>
		private Message HandshakeProcessor( WebSyncEventArgs args )
		{
			ConnectionType[] connectionTypes;

			if ( args.Message.SupportedConnectionTypes == null )
				throw new ArgumentException( "Request is missing required supportedConnectionTypes property." );

			connectionTypes = SupportedConnectionTypes.Intersect( args.Message.SupportedConnectionTypes ).ToArray();
			if ( connectionTypes.Length == 0 )
				return MessageUtility.BuildUnsuccessfulHandshakeResponse( ErrorCode.InvalidConnectionType, args.Message.Extensions, args.Message.Id, null, null, null, args.Message.Timestamp );

			// ========

			if ( !Provider._ConnectClient( args.DomainKey, out Guid clientId, out Guid sessionId ) )
				return MessageUtility.BuildUnsuccessfulHandshakeResponse( ErrorCode.HandshakeFailure, args.Message.Extensions, args.Message.Id, null, null, null, args.Message.Timestamp );

			// ==== Save client and session ID...

			args.Client.ClientId = clientId;
			// Writing the new IDs into args.Client lets AfterConnect handlers see the client just
			// created, not the reference built before the IDs existed.
			args.Client.SessionId = sessionId;

			// ========
			
			return MessageUtility.BuildSuccessfulHandshakeResponse( clientId, sessionId, connectionTypes, BayeuxVersion, args.Message.Extensions, args.Message.Id, null, ReconnectInterval, args.Message.Timestamp );
		}

		/// <summary>
		/// Unlike a handshake, a disconnect must pass client and session authorization first.
		/// </summary>
		private Message Disconnect( EventSource eventSource, State state, ref Message request, ref Guid domainKey )
		{
			// ==== Handle event and return appropriate response...

			return HandleSingleRequest( eventSource, EventType.BeforeDisconnect, EventType.AfterDisconnect, state, true, null, ref request, ref domainKey, DisconnectProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// The provider disconnect runs first. Only if it succeeds are unsubscribe and unbind
		/// events raised from args.Client, which holds the subscriptions and bindings loaded during
		/// authorization. These events are marked Forced, copy the request's context and timestamp,
		/// and their handler results are ignored.
		/// </summary>
		private Message DisconnectProcessor( WebSyncEventArgs args )
		{
			// ==== Disconnect client and ensure the client still exists...

			if ( !Provider._DisconnectClient( args.Message.ClientId.Value, args.Message.SessionId.Value, args.DomainKey ) )
				return MessageUtility.BuildDisconnectResponse( args.Message.ClientId, false, ErrorCode.DisconnectFailure, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// == Raise Unsubscribe and Unbind events...

			if ( args.Client.Subscriptions != null )
			{
				foreach ( Subscription subscription in args.Client.Subscriptions )
				{
					// Fresh args for each subscription, copied from the request's args but marked
					// Forced.
					WebSyncEventArgs eventArgs = new WebSyncEventArgs { Forced = true, Client = args.Client, DomainKey = args.DomainKey, DomainName = args.DomainName, Context = args.Context, RequestHeaders = args.RequestHeaders, Source = args.Source };

					Message request = new Message( MetaChannels.Unsubscribe )
					{
						ClientId = args.Message.ClientId,
						SessionId = args.Message.SessionId,
						Channels = new[] { subscription.Channel },
						Tag = subscription.Tag,
						Successful = true,
						Timestamp = args.Message.Timestamp
					};
					FireEvent( EventType.BeforeUnsubscribe, eventArgs, new[] { request } );

					Message response = MessageUtility.BuildUnsubscribeResponse( request.ClientId, request.Channels, true, null, null, request.Extensions, null, request.Timestamp );
					FireEvent( EventType.AfterUnsubscribe, eventArgs, new[] { response } );
				}
			}

			if ( args.Client.Bindings != null )
			{
				Record[] records = args.Client.Bindings.ToArray();

				WebSyncEventArgs eventArgs = new WebSyncEventArgs { Forced = true, Client = args.Client, DomainKey = args.DomainKey, DomainName = args.DomainName, Context = args.Context, RequestHeaders = args.RequestHeaders, Source = args.Source };

				Message request = new Message( MetaChannels.Unbind )
				{
					ClientId = args.Message.ClientId,
					SessionId = args.Message.SessionId,
					Records = records,
					Successful = true,
					Timestamp = args.Message.Timestamp
				};
				FireEvent( EventType.BeforeUnbind, eventArgs, new[] { request } );

				Message response = MessageUtility.BuildUnbindResponse( request.ClientId, request.Records, true, null, null, request.Extensions, null, request.Timestamp );
				FireEvent( EventType.AfterUnbind, eventArgs, new[] { response } );
			}

			// ==== Respond to client...

			return MessageUtility.BuildDisconnectResponse( args.Message.ClientId, true, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );
		}

		/// <summary>
		/// Bind a client to a binding for message instance delegation.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Bind( EventSource eventSource, State state, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Validate...

			foreach ( Message message in requests )
			{
				// The cleaned records are assigned with Validate cleared, and the flag is then set
				// to true rather than back to its earlier value.
				message.Validate = false;
				message.Records = ValidateRecords( message.Records );
				message.Validate = true;
			}

			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforeBind, EventType.AfterBind, state, true, null, ref requests, ref domainKey, BindProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// An empty record list succeeds without a provider call. This also covers a request whose
		/// records were all invalid or null, since ValidateRecords leaves an empty array.
		/// </summary>
		private Message BindProcessor( WebSyncEventArgs args )
		{
			// ==== Check if binding is empty...

			if ( args.Message.Records.Length == 0 )
				return MessageUtility.BuildBindResponse( args.Message.ClientId, args.Message.Records, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ==== Bind client and ensure the client still exists
			
			bool success = Provider._BindClient( args.Message.ClientId.Value, args.Message.SessionId.Value, args.DomainKey, args.Message.Records );
			// On failure nothing changes locally. On success the records are added to args.Client
			// so After handlers see the new bindings.
			if ( !success )
				return MessageUtility.BuildBindResponse( args.Message.ClientId, args.Message.Records, false, null, ErrorCode.BindFailure, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ========

			foreach ( Record record in args.Message.Records )
				args.Client.Bindings.Add( record );
			return MessageUtility.BuildBindResponse( args.Message.ClientId, args.Message.Records, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );
		}

		/// <summary>
		/// Unbind a client from a binding in its domain.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Unbind( EventSource eventSource, State state, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Validate...

			foreach ( Message message in requests )
			{
				message.Validate = false;
				message.Records = ValidateRecords( message.Records );
				message.Validate = true;
			}

			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforeUnbind, EventType.AfterUnbind, state, true, null, ref requests, ref domainKey, UnbindProcessor, out WebSyncEventArgs _ );
		}
		
		/// <summary>
		/// BindProcessor in reverse: an empty list succeeds without a provider call, and records
		/// are taken off args.Client only after the provider succeeds.
		/// </summary>
		private Message UnbindProcessor( WebSyncEventArgs args )
		{
			// ==== Check if binding is empty...

			if ( args.Message.Records.Length == 0 )
				return MessageUtility.BuildUnbindResponse( args.Message.ClientId, args.Message.Records, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ==== Unbind client and ensure the client still exists

			bool success = Provider._UnbindClient( args.Message.ClientId.Value, args.Message.SessionId.Value, args.DomainKey, args.Message.Records );
			if ( !success )
				return MessageUtility.BuildUnbindResponse( args.Message.ClientId, args.Message.Records, false, null, ErrorCode.UnbindFailure, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ========

			foreach ( Record record in args.Message.Records )
				args.Client.Bindings.Remove( record );
			return MessageUtility.BuildUnbindResponse( args.Message.ClientId, args.Message.Records, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );
		}

		/// <summary>
		/// Subscribe a client to a channel.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Subscribe( EventSource eventSource, State state, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Validate...

			foreach ( Message message in requests )
			{
				// Channels are filtered and deduplicated the same way, under the same Validate
				// toggle.
				message.Validate = false;
				message.Channels = ValidateChannels( message.Channels );
				message.Validate = true;
			}

			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforeSubscribe, EventType.AfterSubscribe, state, true, null, ref requests, ref domainKey, SubscribeProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// Subscribes all channels under the request's single tag in one provider call. On success,
		/// each channel is recorded on args.Client as its own Subscription with that tag.
		/// </summary>
		private Message SubscribeProcessor( WebSyncEventArgs args )
		{
			// ==== Check if subscription is empty...

			if ( args.Message.Channels.Length == 0 )
				return MessageUtility.BuildSubscribeResponse( args.Message.ClientId, args.Message.Channels, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ==== Subscribe client and ensure the client still exists

			bool success = Provider._SubscribeClient( args.Message.ClientId.Value, args.Message.SessionId.Value, args.DomainKey, args.Message.Channels, args.Message.Tag );
			if ( !success )
				return MessageUtility.BuildSubscribeResponse( args.Message.ClientId, args.Message.Channels, false, null, ErrorCode.SubscribeFailure, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ========

			foreach ( string channel in args.Message.Channels )
				args.Client.Subscriptions.Add( new Subscription( channel, args.Message.Tag ) );
			return MessageUtility.BuildSubscribeResponse( args.Message.ClientId, args.Message.Channels, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );
		}

		/// <summary>
		/// Unsubscribe a client from a channel.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Unsubscribe( EventSource eventSource, State state, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Validate...

			foreach ( Message message in requests )
			{
				message.Validate = false;
				message.Channels = ValidateChannels( message.Channels );
				message.Validate = true;
			}

			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforeUnsubscribe, EventType.AfterUnsubscribe, state, true, null, ref requests, ref domainKey, UnsubscribeProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// Unsubscribes with the request's tag. The local removal builds Subscriptions from channel
		/// and tag, the same way SubscribeProcessor added them.
		/// </summary>
		private Message UnsubscribeProcessor( WebSyncEventArgs args )
		{
			// ==== Check if subscription is empty...

			if ( args.Message.Channels.Length == 0 )
				return MessageUtility.BuildUnsubscribeResponse( args.Message.ClientId, args.Message.Channels, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ==== Unsubscribe client and ensure the client still exists

			bool success = Provider._UnsubscribeClient( args.Message.ClientId.Value, args.Message.SessionId.Value, args.DomainKey, args.Message.Channels, args.Message.Tag );
			if ( !success )
				return MessageUtility.BuildUnsubscribeResponse( args.Message.ClientId, args.Message.Channels, false, null, ErrorCode.UnsubscribeFailure, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ========

			foreach ( string channel in args.Message.Channels )
				args.Client.Subscriptions.Remove( new Subscription( channel, args.Message.Tag ) );
			return MessageUtility.BuildUnsubscribeResponse( args.Message.ClientId, args.Message.Channels, true, null, null, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );
		}

		/// <summary>
		/// Publishes a client message to a channel.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="bindings">Optional bindings to restrict the publication to, for a server request.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Publish( EventSource eventSource, State state, Bindings bindings, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforePublish, EventType.AfterPublish, state, eventSource == EventSource.Client, bindings, ref requests, ref domainKey, PublishProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// Builds a delivery carrying the channel, data, tag, sender ID and the sender's bindings,
		/// and hands it to the provider. The success response echoes the data back; the failure
		/// response omits it.
		/// </summary>
		private Message PublishProcessor( WebSyncEventArgs args )
		{
			// ==== Create a publish delivery from the request

			Message publishDelivery = MessageUtility.BuildPublishDelivery(
				args.Message.Channel,
				args.Message.DataJson,
				args.Message.Tag,
				args.Message.ClientId,
				args.Client.Bindings,
				args.Message.Timestamp
			);

			// ==== Queue the publication...

			bool success = Provider._PublishMessage( publishDelivery, args.DomainKey );

			// ==== If queue operation fails, return an error

			if ( !success )
				return MessageUtility.BuildPublishResponse( args.Message.Channel, false, null, ErrorCode.PublishFailure, args.Message.ClientId, args.Message.Extensions, args.Message.Id, null, args.Message.Timestamp );

			// ==== Return a successful response...

			return MessageUtility.BuildPublishResponse( args.Message.Channel, true, null, null, args.Message.ClientId, args.Message.Extensions, args.Message.Id, args.Message.DataJson, args.Message.Timestamp );
		}

		/// <summary>
		/// Processes a client notification by delivering it instantly to a user.&nbsp;The operation is not atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="bindings">Optional bindings to restrict the publication to, for a server request.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Notify( EventSource eventSource, State state, Bindings bindings, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforeNotify, EventType.AfterNotify, state, eventSource == EventSource.Client, bindings, ref requests, ref domainKey, NotifyProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// Sends to the one client named by NotifyClientId. A request without it fails with
		/// NotifyMissingClientId before the provider is called.
		/// </summary>
		private Message NotifyProcessor( WebSyncEventArgs args )
		{
			// ==== Look up the client...

			Guid? notifyClientId = args.Message.NotifyClientId;
			if ( notifyClientId == null )
				return MessageUtility.BuildNotifyResponse( false, null, ErrorCode.NotifyMissingClientId, args.Message.ClientId, args.Message.Extensions, args.Message.Id, null, args.Message.Timestamp );

			// ==== Deliver the message

			bool success = Provider._NotifyMessage( MessageUtility.BuildNotifyDelivery(
			                                    	args.Message.NotifyClientId.Value,
			                                    	args.Message.DataJson,
			                                    	args.Message.Tag,
			                                    	args.Message.ClientId,
													args.Client.Bindings,
													args.Message.Timestamp
			                                    ), args.DomainKey );
			if ( !success )
				return MessageUtility.BuildNotifyResponse( false, null, ErrorCode.NotifyFailure, args.Message.ClientId, args.Message.Extensions, args.Message.Id, null, args.Message.Timestamp );

			// ==== Return a successful response...

			return MessageUtility.BuildNotifyResponse( true, null, null, args.Message.ClientId, args.Message.Extensions, args.Message.Id, args.Message.DataJson, args.Message.Timestamp );
		}

		/// <summary>
		/// Process a client service request.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="requests">The requests to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <returns>The responses to the requests.</returns>
		private Message[] Service( EventSource eventSource, State state, ref Message[] requests, ref Guid domainKey )
		{
			// ==== Handle event and return appropriate response...

			return HandleMultipleRequests( eventSource, EventType.BeforeService, EventType.AfterService, state, eventSource == EventSource.Client, null, ref requests, ref domainKey, ServiceProcessor, out WebSyncEventArgs _ );
		}

		/// <summary>
		/// Does no provider work: a service request only passes through the BeforeService and
		/// AfterService handlers, and its response echoes the channel and data.
		/// </summary>
		private Message ServiceProcessor( WebSyncEventArgs args )
		{
			// ==== Return a successful response...
			
			return MessageUtility.BuildServiceResponse( args.Message.Channel, true, null, null, args.Message.ClientId, args.Message.Extensions, args.Message.Id, args.Message.DataJson, args.Message.Timestamp );
		}

		/// <summary>
		/// Process a client connect request.&nbsp;The operation may not be atomic.
		/// </summary>
		/// <param name="eventSource">The request event source (client or server).</param>
		/// <param name="state">The current request state.</param>
		/// <param name="request">The request to handle.</param>
		/// <param name="domainKey">The domain key for the request.</param>
		/// <param name="args">The WebSync event arguments.</param>
		/// <returns>The response to the request.</returns>
		private Message Connect( EventSource eventSource, State state, ref Message request, ref Guid domainKey, out WebSyncEventArgs args )
		{
			// ==== Handle event and return appropriate response...

			return HandleSingleRequest( eventSource, EventType.BeforeStream, EventType.AfterStream, state, true, null, ref request, ref domainKey, ConnectProcessor, out args );
		}

		/// <summary>
		/// Returning null is how a passing connect asks the caller to hold the request; a non-null
		/// response ends the connect at once. A held connection needs the provider's idle thread,
		/// and the client must name a connection type.
		/// </summary>
		private Message ConnectProcessor( WebSyncEventArgs args )
		{
			// ==== Thread pool not setup...

			if ( Provider.IdleThread == null )
			{
				Log.Error( "An attempt was made to establish a long-held connection, but the thread pool has not been initialized.  Verify that your handlers are correctly defined in web.config." );
				return MessageUtility.BuildNoThreadPoolResponse( args.Message.ClientId, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );
			}

			// ==== Connection type is set...

			if ( args.Message.ConnectionType == null )
				return MessageUtility.BuildNoConnectionTypeResponse( args.Message.ClientId, args.Message.Extensions, args.Message.Id, args.Message.Timestamp );

			// ==== Request isn't going to fail to authorize, so continue...

			return null;
		}

		// ====

		internal static bool RegisterEventMethod( MethodInfo methodInfo )
		{
			// Registration goes through the base class's RegisterMethod, with this class's
			// callback adding the method to the static handler map.
			return RegisterMethod<WebSyncEventAttribute, WebSyncEventArgs>( methodInfo, "WebSync event", true, RegisterEventMethodCallback );
		}

		private static void RegisterEventMethodCallback( WebSyncEventAttribute attribute, MethodInfo methodInfo )
		{
			// Turns the attribute into a handler entry, working out filter, security and invoker
			// once here so FireEvent only reads them.
			WebSyncEventMethodInfo info = new WebSyncEventMethodInfo();
			info.Execution = attribute.Execution;
			info.EventType = attribute.EventType;
			info.Order = attribute.Order;
			info.MethodInvoker = DynamicCalls.GetMethodInvoker( methodInfo );
			info.MethodInfo = methodInfo;

			// ==== Setup filter type...

			switch ( attribute.FilterType )
			{
				// Regex filters are compiled once at registration and template filters become a
				// UriTemplate. Any other filter type leaves both unset, so Fire reports no filter.
				case FilterType.Regex:
					info.FilterRegex = new Regex( attribute.Filter, RegexOptions.Compiled );
					break;

				case FilterType.Template:
					info.FilterTemplate = new UriTemplate( attribute.Filter );
					break;
			}

			// ==== Determine appropriate default security settings...

			bool isRequestEvent = ( EventType.AllBefore & info.EventType ) == info.EventType;
			// An event type counts as a request event when all its bits lie inside AllBefore. A
			// method without its own security attribute takes its class's attribute only for such
			// events, because security is enforced only on Before events. Only the first attribute
			// found is used.
			object[] securityAttributes = methodInfo.GetCustomAttributes( typeof( WebSyncSecurityAttribute ), true );
			if ( securityAttributes.Length == 0 )
				if ( isRequestEvent )
					securityAttributes = methodInfo.DeclaringType.GetCustomAttributes( typeof( WebSyncSecurityAttribute ), true );

			// ==== Setup security...

			if ( securityAttributes.Length > 0 )
			{
				WebSyncSecurityAttribute securityAttribute = ( WebSyncSecurityAttribute )securityAttributes[ 0 ];
				info.RequiresAuthentication = securityAttribute.RequiresAuthentication;
				info.Roles = securityAttribute.Roles;
			}

			// ==== Register the method...

			List<WebSyncEventMethodInfo> eventMethodInfos;
			// Entries are grouped under the attribute's exact event type value, which may combine
			// several types; FireEvent later matches keys by flag containment.
			if ( EventMethodInfosMapping[ attribute.EventType ] != null )
				eventMethodInfos = EventMethodInfosMapping[ attribute.EventType ] as List<WebSyncEventMethodInfo>;
			else
			{
				eventMethodInfos = new List<WebSyncEventMethodInfo>();
				EventMethodInfosMapping[ attribute.EventType ] = eventMethodInfos;
			}

			// A method already registered under this key, judged by IsEquivalent, is not added
			// again, so repeated scans keep one entry.
			if ( !eventMethodInfos.Any( x => x.MethodInfo.IsEquivalent( info.MethodInfo ) ) )
			{
				Log.DebugFormat( "Found WebSync event method ({0}::{1}).", info.MethodInfo.DeclaringType.FullName, info.MethodInfo.Name );
				eventMethodInfos.Add( info );
			}
		}

		// ====

		internal static bool UnregisterEventMethod( MethodInfo methodInfo )
		{
			return UnregisterMethod<WebSyncEventAttribute>( methodInfo, UnregisterEventMethodCallback );
		}

		/// <summary>
		/// Removes entries for this exact MethodInfo only where execution mode, event type and
		/// order all match the attribute, and adds the number removed to the caller's total.
		/// </summary>
		private static void UnregisterEventMethodCallback( WebSyncEventAttribute attribute, MethodInfo methodInfo, ref int removed )
		{
			if ( EventMethodInfosMapping[ attribute.EventType ] != null )
			{
				List<WebSyncEventMethodInfo> methodInfos = EventMethodInfosMapping[ attribute.EventType ] as List<WebSyncEventMethodInfo>;
				removed += methodInfos.RemoveAll( info =>
				                                  	{
				                                  		if ( info.MethodInfo != methodInfo )
				                                  			return false;
				                                  		return info.Execution == attribute.Execution &&
				                                  		       info.EventType == attribute.EventType &&
				                                  		       info.Order == attribute.Order;
				                                  	} );
			}
		}

		// ====

		internal static bool FireEvent( EventType eventType, WebSyncEventArgs args, Message[] messages )
		{
			// Sets the event type on the shared args, then gathers handlers from every key that
			// contains all the flags of eventType. For example, a handler registered under a key
			// combining BeforePublish and BeforeSubscribe runs for BeforePublish.
			args.EventType = eventType;

			// ==== Determine relevant methods...

			List<WebSyncEventMethodInfo> eventMethodInfos = null;
			foreach ( EventType etKey in EventMethodInfosMapping.Keys )
				if ( ( etKey & eventType ) == eventType )
				{
					if ( eventMethodInfos == null )
						eventMethodInfos = new List<WebSyncEventMethodInfo>();
					eventMethodInfos.AddRange( EventMethodInfosMapping[ etKey ] as List<WebSyncEventMethodInfo> );
				}

			// ==== Execute methods according to order of execution...

			if ( eventMethodInfos == null || eventMethodInfos.Count == 0 )
				return true;

			// Handlers run in ascending Order. List.Sort is not stable, so handlers with equal
			// Order have no fixed order relative to each other.
			eventMethodInfos.Sort( ( x, y ) => x.Order.CompareTo( y.Order ) );

			// Only request events, the Before kind, give a failed message a default error text
			// below.
			bool isRequestEvent = ( EventType.AllBefore & eventType ) == eventType;

			// Fire-and-forget handlers are queued on the thread pool with the same args and
			// message objects and are not awaited, so they can run after this method returns. All
			// other handlers run inline in sorted order.
			foreach ( WebSyncEventMethodInfo info in eventMethodInfos )
				if ( info.Execution == Execution.FireAndForget )
					// ==== Queue Fire method...

					ThreadPool.QueueUserWorkItem(
						Fire, new FireAndForgetEvent {
							Args = args,
							Info = info,
							Messages = messages,
							IsRequest = isRequestEvent
						} );
				else
					// ==== Fire method...

					Fire( info, messages, args, isRequestEvent, false );

			// ==== Correct error if its left at null when marking a message as unsuccessful...

			if ( isRequestEvent )
				foreach ( Message message in messages )
					if ( !message.Successful &&
					     String.IsNullOrEmpty( message.Error ) )
						message.Error = "Request failed.";

			// ========

			return true;
		}

		// ====

		private static void Fire( object state )
		{
			// Thread-pool entry for fire-and-forget handlers: unpacks the queued event and fires
			// it with the fire-and-forget flag set for logging.
			FireAndForgetEvent fireAndForgetEvent = state as FireAndForgetEvent;
			Fire( fireAndForgetEvent.Info, fireAndForgetEvent.Messages, fireAndForgetEvent.Args, fireAndForgetEvent.IsRequest, true );
		}

		/// <summary>
		/// Runs one handler over the messages its filter accepts. Security is checked only for
		/// Client and Publisher sources. On a Before event, a missing or unauthenticated context,
		/// or a user in none of the listed roles, marks each filtered message failed and skips the
		/// handler. On an After event it only logs a warning and runs the handler anyway.
		/// </summary>
		private static void Fire( WebSyncEventMethodInfo info, Message[] messages, WebSyncEventArgs args, bool isRequest, bool fireAndForget )
		{
			// ==== Verify that messages match filter type...

			messages = info.FilterMessages( messages, args.EventType, args.Context );

			// ==== Check authorization...

			if ( info.RequiresAuthentication )
			{
				if ( args.Source == EventSource.Client || args.Source == EventSource.Publisher )
				{
					if ( isRequest )
					{
						if ( args.Context == null || !args.Context.IsAuthenticated )
						{
							foreach ( Message message in messages )
							{
								message.Successful = false;
								message.Error = "Authentication required.";
							}

							// ==== Cancel invoke...

							return;
						}

						// Any one listed role is enough, and Roles.IsUserInRole checks the current
						// user. An empty role list means authentication alone suffices.
						if ( info.Roles.Length > 0 )
						{
							bool authorized = false;
							foreach ( string role in info.Roles )
								if ( Roles.IsUserInRole( role ) )
									authorized = true;
							if ( !authorized )
							{
								foreach ( Message message in messages )
								{
									message.Successful = false;
									message.Error = "Authorization required.";
								}

								// ==== Cancel invoke...

								return;
							}
						}
					}
					else
						Log.WarnFormat( "Cannot enforce security on an After event (method {0} in declaring type {1}).", info.MethodInfo.Name, info.MethodInfo.DeclaringType.FullName );
				}
			}

			// ==== Fire event...

			args.Batch = new Batch { Index = 0, Length = messages.Length };
			// The handler is invoked once per message with args.Message and args.Batch.Index
			// updated; three messages mean three calls with indexes 0, 1 and 2.
			foreach ( Message message in messages )
			{
				args.Message = message;
				args.Matches = info.GetMatches( message, args.EventType, args.Context );

				// ==== Fire filter type specific values...

				if ( info.FilterRegex != null )
				{
					args.Filter = info.FilterRegex.ToString();
					args.FilterType = FilterType.Regex;
				}
				else if ( info.FilterTemplate != null )
				{
					args.Filter = info.FilterTemplate.ToString();
					args.FilterType = FilterType.Template;
				}

				args.Execution = info.Execution;

				// Invoked as a static call with a null first argument and the args. A throwing
				// handler fails just that message, and the loop moves on to the next one.
				try
				{
					// ==== Invoke method...

					info.MethodInvoker.Invoke( null, new object[] {
						null,
						args
					} );
				}
				catch ( Exception ex )
				{
					// The detailed text reads the declaring type's name; if building it throws, a
					// generic text is used instead.
					try
					{
						message.Error = String.Format( "An unhandled exception was thrown by method {0} in declaring type {1}. ({2})", info.MethodInfo.Name, info.MethodInfo.DeclaringType.FullName, ex.Message );
					}
					catch ( Exception )
					{
						message.Error = String.Format( "An unhandled exception was thrown by a user-defined method. ({0})", ex.Message );
					}

					message.Successful = false;

					Log.Error( String.Format( "An unhandled exception was thrown while firing {0} method ({2}) for {1} WebSync event.", info.MethodInfo.Name, Enum.GetName( typeof( EventType ), args.EventType ), fireAndForget ? "fire-and-forget" : "normal" ), ex );
				}

				args.Batch.Index++;
			}
		}

		// ====

		internal ClientReference GetClient( Guid clientId, bool local, Guid domainKey )
		{
			// These lookups forward unchanged to the provider, with local and domainKey passed
			// through as given.
			return Provider._GetClient( clientId, local, domainKey );
		}

		internal int GetClientCount( bool local, Guid domainKey )
		{
			return Provider._GetClientCount( local, domainKey );
		}

		internal int GetSubscribedClientCount( string channel, bool local, Guid domainKey )
		{
			return Provider._GetSubscribedClientCount( channel, local, domainKey );
		}

		internal int GetBoundClientCount( Record record, bool local, Guid domainKey )
		{
			return Provider._GetBoundClientCount( record, local, domainKey );
		}

		internal Guid[] GetClientIds( bool local, Guid domainKey )
		{
			return Provider._GetClientIds( local, domainKey );
		}

		internal ClientReference[] GetClients( bool local, Guid domainKey )
		{
			return Provider._GetClients( local, domainKey );
		}

		internal Guid[] GetSubscribedClientIds( string channel, bool local, Guid domainKey )
		{
			return Provider._GetSubscribedClientIds( channel, local, domainKey );
		}

		internal ClientReference[] GetSubscribedClients( string channel, bool local, Guid domainKey )
		{
			return Provider._GetSubscribedClients( channel, local, domainKey );
		}

		internal Guid[] GetBoundClientIds( Record record, bool local, Guid domainKey )
		{
			return Provider._GetBoundClientIds( record, local, domainKey );
		}

		internal ClientReference[] GetBoundClients( Record record, bool local, Guid domainKey )
		{
			return Provider._GetBoundClients( record, local, domainKey );
		}

		internal Subscriptions GetSubscriptions( Guid clientId, Guid domainKey )
		{
			return Provider._GetSubscriptions( clientId, domainKey );
		}

		internal Bindings GetBindings( Guid clientId, Guid domainKey )
		{
			return Provider._GetBindings( clientId, domainKey );
		}

		#endregion

		#region Delegates

		/// <summary>
		/// Callback shapes for a batch of messages or a single message, each paired with a string
		/// key.
		/// </summary>
		public delegate void EventMultipleCallback( Message[] messages, string key );

		public delegate void EventSingleCallback( Message message, string key );

		#endregion
	}
}
