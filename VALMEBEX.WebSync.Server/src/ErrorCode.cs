/*
 * Collects the error strings the server puts in Message.Error, each in the form "code::text" with
 * a three-digit code. From the texts, 60x codes cover request and setup problems, 70x codes cover
 * failed operations, 80x codes cover event-handler failures and 90x codes cover exceptions.
 */
namespace VALMEBEX.WebSync.Server
{
    /// <summary>
    /// Represents error codes.
    /// </summary>
    public class ErrorCode
    {
        #region Constructors

        /// <summary>
        /// Holds no state; the constants below are used through the class name.
        /// </summary>
        public ErrorCode()
        {
            
        }

        #endregion

        #region Fields

        public const string DeserializationFailure = "601::Could not deserialize incoming messages or publications.";
        
        public const string EmptyRequest = "602::Incoming request was empty.";
        
        public const string NoClientId = "603::No client ID.";
        
        public const string InvalidClientOrSessionId = "604::Invalid client and/or session ID.";
        
        public const string NoSessionId = "605::No session ID.";

        public const string PublisherNotAllowed = "606::Publisher access is disabled. Publisher access can be enabled by setting server[allowPublishers] to true in web.config.";

        public const string UserLimit = "607::User limit reached. The Community Edition is limited to 10 concurrent users.";

        public const string DomainKey = "608::Invalid domain key. The Community Edition is limited to the default domain key.";
        
        public const string NoRequestHandler = "609::The request handler could not be initialized. Check your web.config settings and logs.";
        /// <summary>
        /// Equal to the leading code of NoRequestHandler, so this error can be recognised from its
        /// prefix alone.
        /// </summary>
        internal const string NoRequestHandlerCodePrefix = "609::";

        public const string NoThreadPool = "610::The thread pool has not been initialized. Check your web.config handler settings.";

        public const string HandshakeFailure = "701::The handshake operation failed.";
        
        public const string InvalidConnectionType = "702::A common connection type could not be negotiated.";
        
        /// <summary>
        /// Returned by MessageUtility.BuildExclusiveConnectResponse under this spelling of the
        /// name.
        /// </summary>
        public const string ExlusiveConnect = "711::Streaming connections cannot be opened to a handler with an exclusive session lock.";

        public const string NoConnectionType = "712::Streaming connections require a connection type.";
        
        public const string SubscribeFailure = "721::The subscribe operation failed.";
        
        public const string PublishFailure = "731::The publish operation failed.";

        public const string UnsubscribeFailure = "741::The unsubscribe operation failed.";
        
        public const string DisconnectFailure = "751::The disconnect operation failed.";

        public const string BindFailure = "761::The bind operation failed.";
        
        public const string UnbindFailure = "771::The unbind operation failed.";

        public const string NotifyFailure = "781::The notify operation failed.";
        
        public const string NotifyMissingClientId = "782::The notify operation requires a target client ID.";

        /// <summary>
        /// The 80x and 90x entries hold only the code and separator; MessageUtility appends the
        /// handler's error text or the exception message after "::".
        /// </summary>
        public const string GenericBeforeEventFailed = "801::";

        public const string GenericAfterEventFailed = "802::";

        public const string GenericWebSyncException = "901::";

        public const string GenericIISException = "902::";

        #endregion
    }
}
