/*
 * Builds the Messages the server sends back. These include request-type detection, success and
 * failure replies for each Bayeux meta-operation, deliveries for publish and notify, and error
 * replies built from ErrorCode constants. Each builder fills a new Message from its arguments and
 * shares no state, except the server timeout that is read once from configuration. Error replies
 * differ mostly in their Advice: Reconnect.Handshake sends the client back to a new handshake,
 * Reconnect.None tells it not to retry, and Reconnect.Retry on a successful handshake tells it to
 * reconnect after the interval.
 */
using VALMEBEX.Server;
using VALMEBEX.WebSync;
using VALMEBEX.WebSync.Server.Configuration;
using System;

namespace VALMEBEX.WebSync.Server
{
    internal static class MessageUtility
    {
        #region Fields

        /// <summary>
        /// Read once, when the class is first used, from the current configuration; later changes
        /// to Server.Timeout are not picked up by this field.
        /// </summary>
        private static int ServerTimeout = BaseConfig<Config, ServerConfig>.Current.Server.Timeout;

        #endregion

        #region Methods

        /// <summary>
        /// Determines the type of the request by passed in message.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public static RequestType DetectRequestType(Message request)
        {
            // Any MessageType not listed falls to the default and is treated as a publish request.
            switch (request.Type)
            {
                case MessageType.Handshake:
                    return RequestType.Handshake;
                case MessageType.Connect:
                    return RequestType.Connect;
                case MessageType.Disconnect:
                    return RequestType.Disconnect;
                case MessageType.Bind:
                    return RequestType.Bind;
                case MessageType.Unbind:
                    return RequestType.Unbind;
                case MessageType.Subscribe:
                    return RequestType.Subscribe;
                case MessageType.Unsubscribe:
                    return RequestType.Unsubscribe;
                case MessageType.Service:
                    return RequestType.Service;
                case MessageType.Notify:
                    return RequestType.Notify;
                default:
                    return RequestType.Publish;
            }
        }

        public static Message BuildSuccessfulHandshakeResponse(Guid? clientId, Guid? sessionId, ConnectionType[] supportedConnectionTypes, string version, Extensions extensions, string id, string minimumVersion, int reconnectInterval, DateTime? timestamp)
        {
            // On success the client is advised to retry (reconnect) after reconnectInterval;
            // SessionId and the configured ServerTimeout are set after the initializer.
            Message response = new Message(MetaChannels.Handshake)
            {
                ClientId = clientId,
                Successful = true,
                SupportedConnectionTypes = supportedConnectionTypes,
                Version = version,
                Advice = new Advice()
                {
                    Reconnect = Reconnect.Retry,
                    Interval = reconnectInterval
                },
                Extensions = extensions,
                Id = id,
                MinimumVersion = minimumVersion,
                Timestamp = timestamp
            };

            response.ServerTimeout = MessageUtility.ServerTimeout;
            response.SessionId = sessionId;

            return response;
        }

        public static Message BuildUnsuccessfulHandshakeResponse(string error, Extensions extensions, string id, string minimumVersion, ConnectionType[] supportedConnectionTypes, string version, DateTime? timestamp)
        {
            // A failed handshake carries no client or session ID and advises Reconnect.None, but
            // it still reports the supported connection types and version.
            Message response = new Message(MetaChannels.Handshake)
            {
                Error = error,
                Successful = false,
                Advice = new Advice()
                {
                    Reconnect = Reconnect.None,
                },
                Extensions = extensions,
                Id = id,
                MinimumVersion = minimumVersion,
                SupportedConnectionTypes = supportedConnectionTypes,
                Version = version,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildDisconnectResponse(Guid? clientId, bool successful, string error, Extensions extensions, string id, DateTime? timestamp)
        {
            // Carries no Advice; the success flag and the error come straight from the caller.
            Message response = new Message(MetaChannels.Disconnect)
            {
                ClientId = clientId,
                Successful = successful,
                Error = error,
                Extensions = extensions,
                Id = id,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildBindResponse(Guid? clientId, Record[] records, bool successful, Advice advice, string error, Extensions extensions, string id, DateTime? timestamp)
        {
            // Validate is set to false on the bind, unbind, subscribe, unsubscribe, publish,
            // notify and service replies and on both deliveries; the handshake, disconnect and
            // connect builders leave it at the Message default.
            Message response = new Message(MetaChannels.Bind)
            {
                Validate = false,
                ClientId = clientId,
                Records = records,
                Successful = successful,
                Advice = advice,
                Error = error,
                Extensions = extensions,
                Id = id,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildUnbindResponse(Guid? clientId, Record[] records, bool successful, Advice advice, string error, Extensions extensions, string id, DateTime? timestamp)
        {
            Message response = new Message(MetaChannels.Unbind)
            {
                Validate = false,
                ClientId = clientId,
                Records = records,
                Successful = successful,
                Advice = advice,
                Error = error,
                Extensions = extensions,
                Id = id,
                Timestamp = timestamp
            };

            return response;
        }

        /// <summary>
        /// Echoes the channel list from the request, and a single successful flag covers all of
        /// them.
        /// </summary>
        public static Message BuildSubscribeResponse(Guid? clientId, String[] channels, bool successful, Advice advice, string error, Extensions extensions, string id, DateTime? timestamp)
        {
            Message response = new Message(MetaChannels.Subscribe)
            {
                Validate = false,
                ClientId = clientId,
                Channels = channels,
                Successful = successful,
                Advice = advice,
                Error = error,
                Extensions = extensions,
                Id = id,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildUnsubscribeResponse(Guid? clientId, String[] channels, bool successful, Advice advice, string error, Extensions extensions, string id, DateTime? timestamp)
        {
            Message response = new Message(MetaChannels.Unsubscribe)
            {
                Validate = false,
                ClientId = clientId,
                Channels = channels,
                Successful = successful,
                Advice = advice,
                Error = error,
                Extensions = extensions,
                Id = id,
                Timestamp = timestamp
            };

            return response;
        }

        /// <summary>
        /// Reply to the publisher itself, sent on the published channel rather than a meta-channel,
        /// with the published data echoed in DataJson.
        /// </summary>
        public static Message BuildPublishResponse(string channel, bool successful, Advice advice, string error, Guid? clientId, Extensions extensions, string id, string dataJson, DateTime? timestamp)
        {
            Message response = new Message(channel)
            {
                Validate = false,
                Successful = successful,
                Error = error,
                Extensions = extensions,
                Id = id,
                DataJson = dataJson,
                ClientId = clientId,
                Advice = advice,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildNotifyResponse(bool successful, Advice advice, string error, Guid? clientId, Extensions extensions, string id, string dataJson, DateTime? timestamp)
        {
            Message response = new Message(MetaChannels.Notify)
            {
                Validate = false,
                Successful = successful,
                Error = error,
                Extensions = extensions,
                Id = id,
                DataJson = dataJson,
                ClientId = clientId,
                Advice = advice,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildServiceResponse(string channel, bool successful, Advice advice, string error, Guid? clientId, Extensions extensions, string id, string dataJson, DateTime? timestamp)
        {
            // Sent on the channel as converted by MetaChannels.ConvertChannelToServiced, not on
            // channel itself as in BuildPublishResponse.
            Message response = new Message(MetaChannels.ConvertChannelToServiced(channel))
            {
                Validate = false,
                Successful = successful,
                Error = error,
                Extensions = extensions,
                Id = id,
                DataJson = dataJson,
                ClientId = clientId,
                Advice = advice,
                Timestamp = timestamp
            };

            return response;
        }

        /// <summary>
        /// The message given to a channel's receivers: PublishingClient names the publisher
        /// (publisherId may be null) and lists its bound records; bindings must not be null because
        /// GetBoundRecords is called on it.
        /// </summary>
        public static Message BuildPublishDelivery(string channel, string dataJson, string tag, Guid? publisherId, Bindings bindings, DateTime? timestamp)
        {
            Message message = new Message(channel)
            {
                Validate = false,
                DataJson = dataJson,
                Successful = true,
                Timestamp = timestamp
            };

            message.PublishingClient = new PublishingClient()
            {
                ClientId = publisherId,
                BoundRecords = bindings.GetBoundRecords()
            };

            message.Tag = tag;

            return message;
        }

        public static Message BuildNotifyDelivery(Guid clientId, string dataJson, string tag, Guid? notifierId, Bindings bindings, DateTime? timestamp)
        {
            // The delivery for one target client: it travels on the notify meta-channel with
            // NotifyClientId set to the recipient, and NotifyingClient gives the sender and its
            // bound records.
            Message message = new Message(MetaChannels.Notify)
            {
                Validate = false,
                NotifyClientId = clientId,
                DataJson = dataJson,
                Successful = true,
                Timestamp = timestamp
            };

            message.NotifyingClient = new NotifyingClient()
            {
                ClientId = notifierId,
                BoundRecords = bindings.GetBoundRecords()
            };

            message.Tag = tag;

            return message;
        }

        /// <summary>
        /// Advice comes from the caller; BuildNoThreadPoolResponse and
        /// BuildNoConnectionTypeResponse below reuse this builder with a fixed Advice and error.
        /// </summary>
        public static Message BuildConnectResponse(Guid? clientId, bool successful, Advice advice, string error, Extensions extensions, string id, DateTime? timestamp)
        {
            Message response = new Message(MetaChannels.Connect)
            {
                ClientId = clientId,
                Successful = successful,
                Advice = advice,
                Extensions = extensions,
                Error = error,
                Id = id,
                Timestamp = timestamp
            };

            return response;
        }

        public static Message BuildExclusiveConnectResponse(Guid? clientId, Extensions extensions, string id)
        {
            // Refused with Reconnect.None so the client is told not to retry; unlike the other
            // connect replies it sets no timestamp.
            Message message = new Message(MetaChannels.Connect)
            {
                Successful = false,
                Advice = new Advice()
                {
                    Reconnect = Reconnect.None
                },
                Error = ErrorCode.ExlusiveConnect,
                ClientId = clientId,
                Extensions = extensions,
                Id = id
            };

            return message;
        }

        public static Message BuildNoClientIdResponse(string bayeuxChannel, Extensions extensions, string id)
        {
            // With no client ID to echo, the reply only advises a new handshake, which gives the
            // client an ID.
            Message message = new Message(bayeuxChannel)
            {
                Successful = false,
                Advice = new Advice()
                {
                    Reconnect = Reconnect.Handshake
                },
                Error = ErrorCode.NoClientId,
                Extensions = extensions,
                Id = id
            };

            return message;
        }

        public static Message BuildNoSessionIdResponse(Guid? clientId, string bayeuxChannel, Extensions extensions, string id)
        {
            // Same Reconnect.Handshake advice as the no-client-ID reply, but the client ID is
            // echoed.
            Message message = new Message(bayeuxChannel)
            {
                Successful = false,
                Advice = new Advice()
                {
                    Reconnect = Reconnect.Handshake
                },
                Error = ErrorCode.NoSessionId,
                ClientId = clientId,
                Extensions = extensions,
                Id = id,
            };

            return message;
        }

        public static Message BuildInvalidClientOrSessionIdResponse(Guid? clientId, string bayeuxChannel, Extensions extensions, string id)
        {
            Message message = new Message(bayeuxChannel)
            {
                Successful = false,
                Advice = new Advice()
                {
                    Reconnect = Reconnect.Handshake
                },
                Error = ErrorCode.InvalidClientOrSessionId,
                ClientId = clientId,
                Extensions = extensions,
                Id = id,
            };

            return message;
        }

        public static Message BuildBeforeEventFailureResponse(Guid? clientId, string bayeuxChannel, Extensions extensions, string id, string error)
        {
            // The error is "801::" followed by the handler's text, so error "Denied" gives
            // "801::Denied"; no Advice is attached.
            Message message = new Message(bayeuxChannel)
            {
                Successful = false,
                Error = ErrorCode.GenericBeforeEventFailed + error,
                ClientId = clientId,
                Extensions = extensions,
                Id = id,
            };

            return message;
        }

        public static void ModifyAfterEventFailureResponse(Message response)
        {
            // Changes the response in place. An Error of "Denied" becomes "802::Denied", and a
            // null Error becomes "802::" because C# concatenation treats null as empty. Each call
            // adds the prefix again.
            response.Error = ErrorCode.GenericAfterEventFailed + response.Error;
        }

        public static Message BuildExceptionResponse(Guid? clientId, string bayeuxChannel, Extensions extensions, string id, Exception ex)
        {
            // The error is "901::" followed by ex.Message, so ex must not be null.
            Message message = new Message(bayeuxChannel)
            {
                Successful = false,
                Error = ErrorCode.GenericWebSyncException + ex.Message,
                ClientId = clientId,
                Extensions = extensions,
                Id = id,
            };

            return message;
        }

        public static Message BuildIISExceptionResponse(Exception ex)
        {
            // Has a null channel and no client, id or extensions; only the failure and "902::"
            // plus the exception text are set.
            Message message = new Message(null)
            {
                Successful = false,
                Error = ErrorCode.GenericIISException + ex.Message
            };

            return message;
        }

        public static Message BuildPublisherNotAllowedResponse(string channel, Extensions extensions)
        {
            // Sent back on the channel that was published to, without Advice.
            Message message = new Message(channel)
            {
                Successful = false,
                Error = ErrorCode.PublisherNotAllowed,
                Extensions = extensions
            };

            return message;
        }

        public static Message BuildEmptyRequestResponse()
        {
            // Has a null channel and no client or id; the reply carries only the failure and its
            // error code, as does the deserialization reply below.
            Message message = new Message(null)
            {
                Successful = false,
                Error = ErrorCode.EmptyRequest
            };

            return message;
        }

        public static Message BuildDeserializationFailureResponse()
        {
            Message message = new Message(null)
            {
                Successful = false,
                Error = ErrorCode.DeserializationFailure
            };

            return message;
        }

        public static Message BuildNoThreadPoolResponse(Guid? clientId, Extensions extensions, string id, DateTime? timestamp)
        {
            // Reconnect.None tells the client not to retry the connect.
            return BuildConnectResponse(clientId, false, new Advice()
            {
                Reconnect = Reconnect.None
            }, ErrorCode.NoThreadPool, extensions, id, timestamp);
        }

        public static Message BuildNoConnectionTypeResponse(Guid? clientId, Extensions extensions, string id, DateTime? timestamp)
        {
            // Reconnect.Handshake sends the client back to a new handshake, where a connection
            // type is negotiated, instead of stopping it as the thread-pool case does.
            return BuildConnectResponse(clientId, false, new Advice()
            {
                Reconnect = Reconnect.Handshake
            }, ErrorCode.NoConnectionType, extensions, id, timestamp);
        }

        #endregion
    }
}
