using System;
using System.Configuration;
using System.Collections;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Reflection;
using System.Xml;
namespace VALMEBEX.WebSync.Server.Providers.Sticky
{
    /// <summary>
    /// Stores all sticky state in a shared SQL Server database so that several web servers act as
    /// one, with each call opening its own connection and running one embedded SQL script.
    /// </summary>
    public class SqlProvider : StickyPullProvider
    {
        #region Initialization and Schema Management

        /// <summary>
        /// The name of the connection string setting to use when connecting to the database.
        /// </summary>
        private string ConnectionStringName { get; set; }

        /// <summary>
        /// The final connection string to use when connecting to SQL.
        /// </summary>
        private string ConnectionString { get; set; }

        /// <summary>
        /// Settings must name a connection string from the configuration file; a missing name or an
        /// unmapped name throws ArgumentException before any database work is done.
        /// </summary>
        public SqlProvider(NameValueCollection settings)
        {
            ConnectionStringName = settings["connectionStringName"];
            if (string.IsNullOrEmpty(ConnectionStringName))
            {
                throw new ArgumentException("connectionStringName must be specified in your provider settings.");
            }

            // The lookup is by name only, so a raw connection string placed in the setting will
            // not be found and ends in the exception below.
            var connectionString = ConfigurationManager.ConnectionStrings[ConnectionStringName];
            if (connectionString == null)
            {
                throw new ArgumentException(string.Format("connectionStringName '{0}' could not be mapped to a valid connection string. Make sure connectionStringName is the *name* of a connection string, and not a connection string itself.", ConnectionStringName));
            }

            ConnectionString = connectionString.ConnectionString;

            // Schema management runs unless manageSchema parses as false, so a missing or
            // unparsable value such as "yes" turns it on.
            bool manageSchema;
            if (!bool.TryParse(settings["manageSchema"], out manageSchema))
            {
                manageSchema = true;
            }

            if (manageSchema)
            {
                // This runs in the constructor, so a schema failure or an unreachable database
                // makes construction throw.
                ManageSchema();
            }
        }

        /// <summary>
        /// Caching repository for embedded SQL. Key = name, Value = SQL
        /// </summary>
        internal static Hashtable EmbeddedSqls = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Returns the SQL contained within the embedded SQL file of the provided name, assuming it 
        /// exists as an embedded resource in the compiled DLL (has a file extension of ".sql").
        /// </summary>
        /// <param name="name">The name of the SQL file (without the .sql file extension
        /// attached) that you want.</param>
        internal static string GetEmbeddedSql(string name)
        {
            // The resource name is the fixed namespace prefix plus the name plus ".sql", so
            // "StoreClient" resolves to the resource ending in "Sql.StoreClient.sql".
            name = "VALMEBEX.WebSync.Server.Providers.Sticky.Sql." + name + ".sql";

            var sql = EmbeddedSqls[name] as string;
            // An empty cached value counts as a miss, so a name with no resource is looked up
            // again on every call instead of being served from the cache.
            if (!string.IsNullOrEmpty(sql))
            {
                return sql;
            }

            //Get embedded SQL file if it exists.
            var myAssembly = Assembly.GetExecutingAssembly();
            // A missing resource gives a null stream; it is cached as an empty string rather than
            // raising an error here.
            using (var sqlStream = myAssembly.GetManifestResourceStream(name))
            {
                if (sqlStream == null)
                {
                    sql = string.Empty;
                }
                else
                {
                    using (var reader = new System.IO.StreamReader(sqlStream))
                    {
                        sql = reader.ReadToEnd();
                    }
                }
            }

            //Cache embedded SQL.
            EmbeddedSqls[name] = sql;

            // The Hashtable is shared across threads and its writes are synchronized, so two threads
            // may load the same resource at the same time; both store the same text.
            return sql;
        }

        /// <summary>
        /// To be called in the constructor once the ConnectionString property has been populated.
        /// </summary>
        internal void ManageSchema()
        {
            // Uses the connection string resolved in the constructor, so it must only run after
            // that assignment.
            _ManageSchema(ConnectionString);
        }

        /// <summary>
        /// See StickyProvider.Startup.
        /// </summary>
        public override void Startup()
        {
            //Nothing to do
        }

        /// <summary>
        /// See StickyProvider.Shutdown.
        /// </summary>
        public override void Shutdown()
        {
            //Nothing to do
        }

        #endregion
        #region Client Methods

        /// <summary>
        /// See StickyProvider.StoreClient.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.StoreClient.</param>
        public override void StoreClient(ClientIdentity clientIdentity)
        {
            // The client is recorded against this server's name so that messages for it can later
            // be picked up by this server.
            _StoreClient(ConnectionString, clientIdentity, ServerName);
        }

        /// <summary>
        /// See StickyProvider.StoreDisconnectedClient.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.StoreDisconnectedClient.</param>
        public override void StoreDisconnectedClient(ClientIdentity clientIdentity)
        {
            _StoreDisconnectedClient(ConnectionString, clientIdentity);
        }

        /// <summary>
        /// See StickyProvider.StoreIdleDisconnectedClients.
        /// </summary>
        /// <param name="clientIdentities">See StickyProvider.StoreIdleDisconnectedClients.</param>
        public override IdledClient[] StoreIdleDisconnectedClients(ClientIdentity[] clientIdentities)
        {
            // Idle detection is passed this server's name so the script can tell this server's
            // clients apart from others.
            return _StoreIdleDisconnectedClients(ConnectionString, clientIdentities, ServerName);
        }

        /// <summary>
        /// See StickyProvider.StoreBoundRecords.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.StoreBoundRecords.</param>
        /// <param name="records">See StickyProvider.StoreBoundRecords.</param>
        public override void StoreBoundRecords(ClientIdentity clientIdentity, Core.Record[] records)
        {
            _StoreBoundRecords(ConnectionString, clientIdentity, records);
        }

        /// <summary>
        /// See StickyProvider.StoreUnboundRecords.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.StoreUnboundRecords.</param>
        /// <param name="records">See StickyProvider.StoreUnboundRecords.</param>
        public override void StoreUnboundRecords(ClientIdentity clientIdentity, Core.Record[] records)
        {
            _StoreUnboundRecords(ConnectionString, clientIdentity, records);
        }

        /// <summary>
        /// See StickyProvider.StoreSubscribedChannels.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.StoreSubscribedChannels</param>
        /// <param name="channels">See StickyProvider.StoreSubscribedChannels</param>
        public override void StoreSubscribedChannels(ClientIdentity clientIdentity, string[] channels)
        {
            _StoreSubscribedChannels(ConnectionString, clientIdentity, channels);
        }

        /// <summary>
        /// See StickyProvider.StoreUnsubscribedChannels.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.StoreUnsubscribedChannels.</param>
        /// <param name="channels">See StickyProvider.StoreUnsubscribedChannels.</param>
        public override void StoreUnsubscribedChannels(ClientIdentity clientIdentity, string[] channels)
        {
            _StoreUnsubscribedChannels(ConnectionString, clientIdentity, channels);
        }

        /// <summary>
        /// See StickyProvider.GetClientCount.
        /// </summary>
        /// <param name="domainKey">See StickyProvider.GetClientCount.</param>
        /// <returns>See StickyProvider.GetClientCount.</returns>
        public override int GetClientCount(string domainKey)
        {
            return _GetClientCount(ConnectionString, domainKey);
        }

        /// <summary>
        /// See StickyProvider.GetSubscribedClientCount
        /// </summary>
        /// <param name="channel">See StickyProvider.GetSubscribedClientCount</param>
        /// <param name="domainKey">See StickyProvider.GetSubscribedClientCount</param>
        /// <returns>See StickyProvider.GetSubscribedClientCount</returns>
        public override int GetSubscribedClientCount(string channel, string domainKey)
        {
            return _GetSubscribedClientCount(ConnectionString, channel, domainKey);
        }

        /// <summary>
        /// See StickyProvider.GetClientIds.
        /// </summary>
        /// <param name="domainKey">See StickyProvider.GetClientIds.</param>
        /// <returns>See StickyProvider.GetClientIds.</returns>
        public override string[] GetClientIds(string domainKey)
        {
            return _GetClientIds(ConnectionString, domainKey);
        }

        /// <summary>
        /// See StickyProvider.GetSubscribedClientIds.
        /// </summary>
        /// <param name="channel">See StickyProvider.GetSubscribedClientIds.</param>
        /// <param name="domainKey">See StickyProvider.GetSubscribedClientIds.</param>
        /// <returns>See StickyProvider.GetSubscribedClientIds.</returns>
        public override string[] GetSubscribedClientIds(string channel, string domainKey)
        {
            return _GetSubscribedClientIds(ConnectionString, channel, domainKey);
        }

        /// <summary>
        /// See StickyProvider.GetSubscribedClients.
        /// </summary>
        /// <param name="channel">See StickyProvider.GetSubscribedClients.</param>
        /// <param name="domainKey">See StickyProvider.GetSubscribedClients.</param>
        /// <returns>See StickyProvider.GetSubscribedClients.</returns>
        public override Core.SubscribedClient[] GetSubscribedClients(string channel, string domainKey)
        {
            return _GetSubscribedClients(ConnectionString, channel, domainKey);
        }

        /// <summary>
        /// See StickyProvider.GetSubscribedChannels.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.GetSubscribedChannels.</param>
        /// <returns>See StickyProvider.GetSubscribedChannels.</returns>
        public override Core.SubscribedChannels GetSubscribedChannels(ClientIdentity clientIdentity)
        {
            return _GetSubscribedChannels(ConnectionString, clientIdentity);
        }

        /// <summary>
        /// See StickyProvider.GetBoundRecords.
        /// </summary>
        /// <param name="clientIdentity">See StickyProvider.GetBoundRecords.</param>
        /// <returns>See StickyProvider.GetBoundRecords.</returns>
        public override Core.BoundRecords GetBoundRecords(ClientIdentity clientIdentity)
        {
            return _GetBoundRecords(ConnectionString, clientIdentity);
        }

        #endregion
        #region Server and Message Methods

        /// <summary>
        /// See StickyProvider.RegisterServer.
        /// </summary>
        public override void RegisterServer()
        {
            _RegisterServer(ConnectionString, ServerName);
        }

        /// <summary>
        /// See StickyProvider.Heartbeat
        /// </summary>
        public override void Heartbeat()
        {
            _Heartbeat(ConnectionString, ServerName);
        }

        /// <summary>
        /// See StickyProvider.PublishMessage.
        /// </summary>
        /// <param name="message">See StickyProvider.PublishMessage.</param>
        /// <param name="publisherIdentity">See StickyProvider.PublishMessage.</param>
        /// <param name="includePublisher">See StickyProvider.PublishMessage.</param>
        /// <returns>See StickyProvider.PublishMessage.</returns>
        public override bool PublishMessage(Core.Message message, ClientIdentity publisherIdentity, bool includePublisher)
        {
            return _PublishMessage(ConnectionString, message, publisherIdentity, includePublisher);
        }

        /// <summary>
        /// See StickyProvider.PickupMessages.
        /// </summary>
        /// <returns>See StickyProvider.PickupMessages.</returns>
        public override Envelope[] PickupMessages()
        {
            // Only messages routed to this server's name are collected; the script deletes them as
            // it returns them.
            return _PickupMessages(ConnectionString, ServerName);
        }

        #endregion
        #region Private methods for SqlProvider

        /// <summary>
        /// Manages the schema of the SQL table.
        /// </summary>
        /// <param name="connectionString">The connection string to use when checking the schema.</param>
        internal static void _ManageSchema(string connectionString)
        {
            // All checks share one open connection and run in a fixed order: servers, clients,
            // subscriptions, binds and messages come before the general schema and data checks, so
            // later scripts can rely on the tables made by earlier ones.
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();

                // A missing script resource gives empty command text, and ExecuteNonQuery then
                // throws instead of silently skipping the step.
                command.CommandText = GetEmbeddedSql("CheckServers");
                command.ExecuteNonQuery();

                command.CommandText = GetEmbeddedSql("CheckClients");
                command.ExecuteNonQuery();

                command.CommandText = GetEmbeddedSql("CheckSubscriptions");
                command.ExecuteNonQuery();

                command.CommandText = GetEmbeddedSql("CheckBinds");
                command.ExecuteNonQuery();

                command.CommandText = GetEmbeddedSql("CheckMessages");
                command.ExecuteNonQuery();

                command.CommandText = GetEmbeddedSql("CheckSchema");
                command.ExecuteNonQuery();

                command.CommandText = GetEmbeddedSql("CheckData");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Stores the client for later retrieval.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.StoreClient.</param>
        /// <param name="serverName">The name of the server this client is connected to.</param>
        internal static void _StoreClient(string connectionString, ClientIdentity clientIdentity, string serverName)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreClient");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
                command.Parameters.Add("@serverName", System.Data.SqlDbType.NVarChar).Value = serverName;

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Makes a disconnected client idle.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">The client's identity.</param>
        internal static void _StoreDisconnectedClient(string connectionString, ClientIdentity clientIdentity)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreDisconnectedClient");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks a client as disconnected, and idle if the time either since the last message
	    /// or since the last disconnect exceeded the idle timeout. 
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentities">See StickyProvider.StoreIdleDisconnectedClients.</param>
        /// <param name="myServerName">    See StickyProvider.StoreIdleDisconnectedClients.</param>
        internal static IdledClient[] _StoreIdleDisconnectedClients(string connectionString, ClientIdentity[] clientIdentities, 
            string myServerName)
        {
            // The first result set lists the client ids that were made idle; the second carries
            // details, and only rows whose id appears in the first set are returned.
            var idledClientIds = new System.Collections.Generic.List<string>();
            var result = new System.Collections.Generic.List<IdledClient>();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreIdleDisconnectedClients");
                // The identities are sent as one XML fragment so a whole batch is handled in a
                // single round trip.
                command.Parameters.Add("@clientIdentities", System.Data.SqlDbType.Xml).Value = ClientIdentitiesToXml(clientIdentities);
                command.Parameters.Add("@serverName", System.Data.SqlDbType.NVarChar).Value = myServerName;

                connection.Open();

                // CloseConnection closes the connection together with the reader, including on the
                // early returns below.
                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    // No rows in the first result set means no client went idle, so an empty array
                    // is returned without reading the detail set.
                    if (!reader.HasRows) { return new IdledClient[] { }; }

                    while (reader.Read())
                    {
                        idledClientIds.Add(reader.GetString(0));
                    }

                    // If the script returns no second result set, the ids found above are dropped
                    // and an empty result is returned.
                    if (!reader.NextResult()) { return new IdledClient[] { }; }

                    while (reader.Read())
                    {
                        var ready = reader.GetString(0);
                        // List.Contains is a linear scan, so this check costs ids-by-rows for
                        // large batches.
                        if (idledClientIds.Contains(ready))
                        {
                            var clientId = reader.GetString(1);
                            var domainKey = reader.GetString(2);

                            var idledClient = new IdledClient { Identity = new ClientIdentity(clientId, domainKey) };

                            // A null subscription or bind column gives an empty collection, never
                            // null, so callers can enumerate the result directly.
                            if (reader.IsDBNull(3))
                            {
                                idledClient.SubscribedChannels = new Core.SubscribedChannels();
                            }
                            else
                            {
                                idledClient.SubscribedChannels = XmlToSubscribedChannels(reader.GetString(3));
                            }

                            if (reader.IsDBNull(4))
                            {
                                idledClient.BoundRecords = new Core.BoundRecords();
                            }
                            else
                            {
                                idledClient.BoundRecords = XmlToBoundRecords(reader.GetString(4));
                            }

                            result.Add(idledClient);
                        }
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Adds to a client's bound records.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.StoreBoundRecords.</param>
        /// <param name="records">See StickyProvider.StoreBoundRecords.</param>
        internal static void _StoreBoundRecords(string connectionString, ClientIdentity clientIdentity, Core.Record[] records)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreBoundRecords");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
                command.Parameters.Add("@records", System.Data.SqlDbType.Xml).Value = RecordsToXml(records);

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes from a client's bound records.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.StoreUnboundRecords.</param>
        /// <param name="records">See StickyProvider.StoreUnboundRecords.</param>
        internal static void _StoreUnboundRecords(string connectionString, ClientIdentity clientIdentity, Core.Record[] records)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreUnboundRecords");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
                command.Parameters.Add("@records", System.Data.SqlDbType.Xml).Value = RecordsToXml(records);

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds channel subscriptions to the client's identity.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.StoreSubscribedChannels.</param>
        /// <param name="channels">      See StickyProvider.StoreSubscribedChannels.</param>
        internal static void _StoreSubscribedChannels(string connectionString, ClientIdentity clientIdentity, string[] channels)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreSubscribedChannels");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
                command.Parameters.Add("@channels", System.Data.SqlDbType.Xml).Value = ChannelsToXml(channels);

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes channel subscriptions from the client's identity.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.StoreUnsubscribedChannels.</param>
        /// <param name="channels">      See StickyProvider.StoreUnsubscribedChannels.</param>
        internal static void _StoreUnsubscribedChannels(string connectionString, ClientIdentity clientIdentity, string[] channels)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("StoreUnsubscribedChannels");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
                command.Parameters.Add("@channels", System.Data.SqlDbType.Xml).Value = ChannelsToXml(channels);

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the number of clients connected to the specified domain.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="domainKey">See StickyProvider.GetClientCount.</param>
        /// <returns>See StickyProvider.GetClientCount.</returns>
        internal static int _GetClientCount(string connectionString, string domainKey)
        {
            object result;

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetClientCount");
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = domainKey;

                connection.Open();

                result = command.ExecuteScalar();
            }

            // ExecuteScalar returns null only when there are no rows. A DBNull value or a non-int
            // column type would make this cast throw, so the script must return an int.
            return (result == null) ? 0 : (int)result;
        }

        /// <summary>
        /// Returns the number of clients subscribed to the specified channel and domain.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="channel">   See StickyProvider.GetSubscribedClientCount.</param>
        /// <param name="domainKey"> See StickyProvider.GetSubscribedClientCount.</param>
        /// <returns>             See StickyProvider.GetSubscribedClientCount.</returns>
        internal static int _GetSubscribedClientCount(string connectionString, string channel, string domainKey)
        {
            object result;

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetSubscribedClientCount");
                command.Parameters.Add("@channel", System.Data.SqlDbType.NVarChar).Value = channel;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = domainKey;

                connection.Open();

                result = command.ExecuteScalar();
            }

            return (result == null) ? 0 : (int)result;
        }

        /// <summary>
        /// Returns a list of client ids connected to the specified domain.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="domainKey">See StickyProvider.GetClientIds.</param>
        /// <returns>See StickyProvider.GetClientIds.</returns>
        internal static string[] _GetClientIds(string connectionString, string domainKey)
        {
            var result = new System.Collections.Generic.List<string>();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetClientIds");
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = domainKey;

                connection.Open();

                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        // GetString throws on a NULL id, so the script must never return NULL in
                        // this column.
                        result.Add(reader.GetString(0));
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns a list of client ids subscribed to the specified channel and domain.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="channel">See StickyProvider.GetSubscribedClientIds.</param>
        /// <param name="domainKey">See StickyProvider.GetSubscribedClientIds.</param>
        /// <returns>See StickyProvider.GetSubscribedClientIds.</returns>
        internal static string[] _GetSubscribedClientIds(string connectionString, string channel, string domainKey)
        {
            var result = new System.Collections.Generic.List<string>();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetSubscribedClientIds");
                command.Parameters.Add("@channel", System.Data.SqlDbType.NVarChar).Value = channel;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = domainKey;

                connection.Open();

                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the user ids and bound records of clients subscribed to the specified channel and domain.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="channel">See StickyProvider.GetSubscribedClients.</param>
        /// <param name="domainKey">See StickyProvider.GetSubscribedClients.</param>
        /// <returns>See StickyProvider.GetSubscribedClients.</returns>
        internal static Core.SubscribedClient[] _GetSubscribedClients(string connectionString, string channel, string domainKey)
        {
            // The script returns one row per client and bound record, with a client repeated once
            // per record. Rows are folded into one entry per client id, so client "a" with records
            // k1 and k2 arrives as two rows and becomes one SubscribedClient holding two records.
            var idToBoundRecords = new System.Collections.Generic.Dictionary<string, Core.BoundRecords>();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetSubscribedClients");
                command.Parameters.Add("@channel", System.Data.SqlDbType.NVarChar).Value = channel;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = domainKey;

                connection.Open();

                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        var id = reader.GetString(0);

                        // A NULL key column means the client has no records. This resets the entry
                        // to empty, so a NULL row that comes after record rows for the same id
                        // would drop those records.
                        if (reader.IsDBNull(1))
                        {
                            idToBoundRecords[id] = new Core.BoundRecords();
                        }
                        else
                        {
                            var key = reader.GetString(1);
                            var isPrivate = reader.GetBoolean(2);
                            // A record value may be NULL in the database and is kept as a null
                            // ValueJson.
                            var valueJson = reader.IsDBNull(3) ? null : reader.GetString(3);

                            if (idToBoundRecords.ContainsKey(id))
                            {
                                idToBoundRecords[id].Add(key, new Core.Record { Key = key, Private = isPrivate, ValueJson = valueJson });
                            }
                            else
                            {
                                idToBoundRecords[id] = new Core.BoundRecords();
                                idToBoundRecords[id].Add(key, new Core.Record { Key = key, Private = isPrivate, ValueJson = valueJson });
                            }
                        }
                    }
                }
            }

            var result = new System.Collections.Generic.List<Core.SubscribedClient>();
            // The output order follows Dictionary enumeration, not the row order from the script.
            foreach (var id in idToBoundRecords.Keys)
            {
                result.Add(new Core.SubscribedClient { Id = id, BoundRecords = idToBoundRecords[id] });
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the channel subscriptions of the specified client.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.GetSubscribedChannels.</param>
        /// <returns>See StickyProvider.GetSubscribedChannels.</returns>
        internal static Core.SubscribedChannels _GetSubscribedChannels(string connectionString, ClientIdentity clientIdentity)
        {
            var result = new Core.SubscribedChannels();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetSubscribedChannels");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;

                connection.Open();

                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    // HasRows false returns the empty collection; the loop below would do the
                    // same.
                    if (!reader.HasRows) { return result; }

                    while (reader.Read())
                    {
                        result.Add(reader.GetString(0));
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Returns the bound records of the specified client.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="clientIdentity">See StickyProvider.GetBoundRecords.</param>
        /// <returns>See StickyProvider.GetBoundRecords.</returns>
        internal static Core.BoundRecords _GetBoundRecords(string connectionString, ClientIdentity clientIdentity)
        {
            var result = new Core.BoundRecords();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("GetBoundRecords");
                command.Parameters.Add("@clientId", System.Data.SqlDbType.NVarChar).Value = clientIdentity.ClientId;
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = clientIdentity.DomainKey;

                connection.Open();

                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    if (!reader.HasRows) { return result; }

                    while (reader.Read())
                    {
                        var key = reader.GetString(0);
                        var isPrivate = reader.GetBoolean(1);
                        var valueJson = reader.IsDBNull(2) ? null : reader.GetString(2);

                        // The key is passed to Add separately from the Record; whether a duplicate
                        // key throws depends on BoundRecords.
                        result.Add(key, new Core.Record { Key = key, Private = isPrivate, ValueJson = valueJson });
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Registers the specified server with the database.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="serverName">The name of the server to register.</param>
        internal static void _RegisterServer(string connectionString, string serverName)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("RegisterServer");
                command.Parameters.Add("@serverName", System.Data.SqlDbType.NVarChar).Value = serverName;

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates this server's last message time so that other servers know it's still running.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="serverName">The name of the server to heartbeat.</param>
        internal static void _Heartbeat(string connectionString, string serverName)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("Heartbeat");
                command.Parameters.Add("@serverName", System.Data.SqlDbType.NVarChar).Value = serverName;

                connection.Open();

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Publishes a message through this server provider.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="message">         See StickyProvider.PublishMessage.</param>
        /// <param name="publisherIdentity">See StickyProvider.PublishMessage.</param>
        /// <param name="includePublisher">See StickyProvider.PublishMessage.</param>
        /// <returns>                      See StickyProvider.PublishMessage.</returns>
        internal static bool _PublishMessage(string connectionString, Core.Message message, ClientIdentity publisherIdentity, bool includePublisher)
        {
            //Store publisher id in clientId
            message.ClientId = publisherIdentity.ClientId;

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("PublishMessage");
                command.Parameters.Add("@domainKey", System.Data.SqlDbType.NVarChar).Value = publisherIdentity.DomainKey;
                command.Parameters.Add("@messageJson", System.Data.SqlDbType.NVarChar).Value = message.ToJson();
                command.Parameters.Add("@includePublisher", System.Data.SqlDbType.Bit).Value = includePublisher;

                connection.Open();

                command.ExecuteNonQuery();

                // The result is true whenever no exception was thrown, so failure is reported only
                // by the exception.
                return true;
            }
        }

        /// <summary>
        /// Picks up messages destined for the specified server destination. Deletes the messages once picked up.
        /// </summary>
        /// <param name="connectionString">The connection string to use when accessing SQL.</param>
        /// <param name="serverName">The name of the server to pickup messages for.</param>
        /// <returns>The messages for the specified connection server.</returns>
        internal static Envelope[] _PickupMessages(string connectionString, string serverName)
        {
            var result = new System.Collections.Generic.List<Envelope>();

            using (var connection = new SqlConnection(connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = GetEmbeddedSql("PickupMessages");
                command.Parameters.Add("@serverName", System.Data.SqlDbType.NVarChar).Value = serverName;

                connection.Open();

                using (var reader = command.ExecuteReader(System.Data.CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        var domainKey = reader.GetString(0);
                        var message = Core.Message.FromJson(reader.GetString(1));
                        var includePublisher = reader.GetBoolean(2);
                        // The publisher id is read from the JSON before it is cleared, because
                        // this is the only place it is stored.
                        var publisherId = message.ClientId;

                        //Clear clientId from message
                        message.ClientId = null;

                        result.Add(new Envelope { Message = message, PublisherIdentity = new ClientIdentity(publisherId, domainKey), IncludePublisher = includePublisher });
                    }

                    return result.ToArray();
                }
            }
        }

        #endregion
        #region XML Helpers

        /// <summary>
        /// Converts an array of channels into an XML string for use in SQL.
        /// </summary>
        /// <param name="channels">The channels to convert.</param>
        /// <returns>The XML string.</returns>
        private static string ChannelsToXml(string[] channels)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var channel in channels)
            {
                // SecurityElement.Escape encodes the XML special characters so that channel names
                // with quotes or angle brackets cannot break the attribute. The output is a bare
                // fragment of c elements with no root.
                builder.Append("<c v=\"" + System.Security.SecurityElement.Escape(channel) + "\" />");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Converts an array of Records into an XML string for use in SQL.
        /// </summary>
        /// <param name="records">The Records to convert.</param>
        /// <returns>The XML string.</returns>
        private static string RecordsToXml(Core.Record[] records)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var record in records)
            {
                // A null Private value is written as "0". A null ValueJson passes through Escape,
                // so ValueJson can be null.
                builder.Append("<r k=\"" + System.Security.SecurityElement.Escape(record.Key) + "\" p=\"" +
                     (record.Private.GetValueOrDefault() ? "1" : "0") + "\" v=\"" + System.Security.SecurityElement.Escape(record.ValueJson) + "\" />");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Converts an array of ClientIdentities into an XML string for use in SQL.
        /// </summary>
        /// <param name="clientIdentities">The ClientIdentities to convert.</param>
        /// <returns>The XML string.</returns>
        private static string ClientIdentitiesToXml(ClientIdentity[] clientIdentities)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var clientIdentity in clientIdentities)
            {
                // Each identity becomes an element with attributes i and dk, matching what the
                // StoreIdleDisconnectedClients script reads. A null ClientId or DomainKey throws
                // on ToString.
                builder.Append("<c i=\"" + System.Security.SecurityElement.Escape(clientIdentity.ClientId.ToString()) + "\" dk=\"" +
                     System.Security.SecurityElement.Escape(clientIdentity.DomainKey.ToString()) + "\" />");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Converts an XML string into a SubscribedChannels instance.
        /// </summary>
        /// <param name="xml">The XML string to convert.</param>
        /// <returns>The converted SubscribedChannels instance.</returns>
        internal static Core.SubscribedChannels XmlToSubscribedChannels(string xml)
        {
            var result = new Core.SubscribedChannels();
            var doc = new XmlDocument();
            // Setting XmlResolver to null stops external entities and DTDs in the stored XML from
            // being resolved.
            doc.XmlResolver = null;
            // The stored value is a fragment of sibling elements, so it is wrapped in a root
            // element to make it parse as one document.
            doc.LoadXml("<root>" + xml + "</root>");

            string channel;
            foreach (XmlNode node in doc.FirstChild.ChildNodes)
            {
                // Channels are read from the attribute named v, the name ChannelsToXml writes.
                channel = node.Attributes["v"].Value;
                result.Add(channel);
            }

            return result;
        }

        /// <summary>
        /// Converts an XML string into a BoundRecords instance.
        /// </summary>
        /// <param name="xml">The XML string to convert.</param>
        /// <returns>The converted BoundRecords instance.</returns>
        internal static Core.BoundRecords XmlToBoundRecords(string xml)
        {
            var result = new Core.BoundRecords();
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml("<root>" + xml + "</root>");

            string key;
            string value;
            bool isPrivate;

            foreach (XmlNode node in doc.FirstChild.ChildNodes)
            {
                key = node.Attributes["k"].Value;
                value = node.Attributes["v"].Value;
                // Only the exact string "1" means private; every other value means public.
                isPrivate = (node.Attributes["p"].Value == "1");

                result.Add(new Core.Record(key, value, isPrivate));
            }

            return result;
        }

        #endregion
    }
}
