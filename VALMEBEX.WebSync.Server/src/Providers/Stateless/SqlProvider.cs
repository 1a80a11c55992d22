/*
 * Keeps WebSync client state (connected clients, bound records, channel subscriptions and
 * published messages) in SQL Server. Every database operation opens its own connection and runs a
 * named SQL script that is read from the assembly's embedded resources and cached in a shared
 * static table. The constructor resolves the connection string from configuration and, unless told
 * not to, runs the schema checks first. Public overrides pass the stored connection string to
 * internal static helpers, which send lists to the scripts as escaped XML fragments. Delivery
 * works in two steps: PublishMessage stores a message, and GetClientMessages works out, per
 * message, which of the given clients have not yet received it, returns those messages and records
 * the new recipients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using VALMEBEX.WebSync.Core;

namespace VALMEBEX.WebSync.Server.Providers.Stateless
{
  public class SqlProvider : StatelessProvider
  {
    #region Properties

    /// <summary>
    /// Set once in the constructor and then handed to every static helper, which opens a new
    /// connection from it per call.
    /// </summary>
    private string ConnectionString { get; set; }

    #endregion

    /// <summary>
    /// Working copy of one message row used only inside GetClientMessages: the raw id strings read
    /// from the database, the arrays parsed from them, and the set of clients receiving it on this
    /// call.
    /// </summary>
    private class ActiveMessage
    {
      public long Id { get; set; }
      public string MessageJson { get; set; }

      public string[] SentClientIds { get; set; }
      public string[] ReceivedClientIds { get; set; }
      /// <summary>
      /// Sent ids minus received ids, limited to the clients passed to GetClientMessages; filled in
      /// before NewClientIdsZip is built from it.
      /// </summary>
      public HashSet<string> NewClientIds { get; set; }

      /// <summary>
      /// Each Zip string is client ids of exactly 32 characters joined with no separator, so two
      /// ids make a 64-character string.
      /// </summary>
      public string SentClientIdsZip { get; set; }
      public string ReceivedClientIdsZip { get; set; }
      public string NewClientIdsZip { get; set; }
      /// <summary>
      /// Deserialized only when at least one client gets the message; that one instance is then
      /// added to every receiving client's list.
      /// </summary>
      public Message Message { get; set; }
    }

    #region SQL

    /// <summary>
    /// Shared by all instances, with synchronized writes; concurrent first loads of the same
    /// script may both read the resource, and each stores the same text.
    /// </summary>
    internal static Hashtable EmbeddedSqls = Hashtable.Synchronized(new Hashtable());

    /// <summary>
    /// Maps a short script name to a full resource name, returns the cached text when present, and
    /// otherwise reads the resource once and caches it.
    /// </summary>
    internal static string GetEmbeddedSql(string name)
    {
      // For example "SendMessage" becomes
      // "VALMEBEX.WebSync.Server.Providers.Stateless.Sql.SendMessage.sql", which must match the
      // embedded resource name exactly.
      name = "VALMEBEX.WebSync.Server.Providers.Stateless.Sql." + name + ".sql";
      string sql = EmbeddedSqls[name] as string;

      // Only a non-empty cached string counts as a hit, so a name whose resource was missing is
      // looked up in the assembly again on every call.
      if (!string.IsNullOrEmpty(sql))
        return sql;

      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
      {
        // GetManifestResourceStream returns null when no resource has that name; the script text
        // then becomes an empty string instead of an exception being thrown here.
        if (stream == null)
          sql = string.Empty;
        else
          using (StreamReader reader = new StreamReader(stream))
            sql = reader.ReadToEnd();
      }

      // Concurrent first callers may both get here; they store the same text, so the last write
      // wins without harm.
      EmbeddedSqls[name] = sql;
      return sql;
    }

    #endregion

    /// <summary>
    /// Reads "connectionStringName" and "manageSchema" from the provider settings; throws
    /// ArgumentException when the name is empty or has no entry in the configuration's
    /// connectionStrings section.
    /// </summary>
    public SqlProvider(NameValueCollection settings)
    {
      string connectionStringName = settings["connectionStringName"];
      if (string.IsNullOrEmpty(connectionStringName))
        throw new ArgumentException("connectionStringName must be specified in your provider settings.");

      var connectionStringSettings = ConfigurationManager.ConnectionStrings[connectionStringName];
      if (connectionStringSettings == null)
        throw new ArgumentException(string.Format(
          "connectionStringName '{0}' could not be mapped to a valid connection string. Make sure connectionStringName is the *name* of a connection string, and not a connection string itself.",
          connectionStringName));
      ConnectionString = connectionStringSettings.ConnectionString;

      bool manageSchema;
      // bool.TryParse fails on a missing or malformed value, so anything other than a parsable
      // "true"/"false" (case-insensitive) leaves schema management on.
      if (!bool.TryParse(settings["manageSchema"], out manageSchema))
        manageSchema = true;

      if (manageSchema)
        ManageSchema();
    }

    /// <summary>
    /// Runs the check scripts in a fixed order: clients, subscriptions, binds, then messages. Each
    /// helper opens its own connection, so a failure part-way leaves the earlier checks applied.
    /// </summary>
    internal void ManageSchema()
    {
      _CheckClients(ConnectionString);
      _CheckSubscriptions(ConnectionString);
      _CheckBinds(ConnectionString);
      _CheckMessages(ConnectionString);
    }

    /// <summary>
    /// Nothing to start or stop, because no connection or cache is held per instance beyond the
    /// connection string and the static script cache.
    /// </summary>
    public override void Startup()
    {
    }

    public override void Shutdown()
    {
    }

    /// <summary>
    /// Like the other overrides below, this forwards to the matching static helper with the stored
    /// connection string.
    /// </summary>
    public override bool ConnectClient(ClientIdentity clientIdentity)
    {
      return _ConnectClient(ConnectionString, clientIdentity);
    }

    public override Record[] BindClient(ClientIdentity clientIdentity, Record[] records)
    {
      return _BindClient(ConnectionString, clientIdentity, records);
    }

    public override Record[] UnbindClient(ClientIdentity clientIdentity, Record[] records)
    {
      return _UnbindClient(ConnectionString, clientIdentity, records);
    }

    public override string[] SubscribeClient(ClientIdentity clientIdentity, string[] channels)
    {
      return _SubscribeClient(ConnectionString, clientIdentity, channels);
    }

    public override string[] UnsubscribeClient(ClientIdentity clientIdentity, string[] channels)
    {
      return _UnsubscribeClient(ConnectionString, clientIdentity, channels);
    }

    public override bool DisconnectClient(ClientIdentity clientIdentity)
    {
      return _DisconnectClient(ConnectionString, clientIdentity);
    }

    /// <summary>
    /// allowedInactivity goes straight to the script as an integer parameter; the returned array
    /// lists each client removed, with its bindings and subscriptions.
    /// </summary>
    public override IdledClient[] DisconnectIdleClients(int allowedInactivity)
    {
      return _DisconnectIdleClients(ConnectionString, allowedInactivity);
    }

    /// <summary>
    /// The out values are filled only when the client is found; both are null when the method
    /// returns false.
    /// </summary>
    public override bool VerifyClientExists(ClientIdentity clientIdentity, out BoundRecords boundRecords, out SubscribedChannels subscribedChannels)
    {
      return _VerifyClientExists(ConnectionString, clientIdentity, out boundRecords, out subscribedChannels);
    }

    public override bool KeepClientAlive(ClientIdentity clientIdentity)
    {
      return _KeepClientAlive(ConnectionString, clientIdentity);
    }

    public override int GetClientCount(string domainKey)
    {
      return _GetClientCount(ConnectionString, domainKey);
    }

    public override int GetSubscribedClientCount(string channel, string domainKey)
    {
      return _GetSubscribedClientCount(ConnectionString, channel, domainKey);
    }

    public override string[] GetClientIds(string domainKey)
    {
      return _GetClientIds(ConnectionString, domainKey);
    }

    public override string[] GetSubscribedClientIds(string channel, string domainKey)
    {
      return _GetSubscribedClientIds(ConnectionString, channel, domainKey);
    }

    public override SubscribedClient[] GetSubscribedClients(string channel, string domainKey)
    {
      return _GetSubscribedClients(ConnectionString, channel, domainKey);
    }

    public override SubscribedChannels GetSubscribedChannels(ClientIdentity clientIdentity)
    {
      return _GetSubscribedChannels(ConnectionString, clientIdentity);
    }

    public override BoundRecords GetBoundRecords(ClientIdentity clientIdentity)
    {
      return _GetBoundRecords(ConnectionString, clientIdentity);
    }

    /// <summary>
    /// Runs the SendMessage script with the message serialized to JSON and always returns true; any
    /// database failure propagates as an exception from SqlClient.
    /// </summary>
    public override bool PublishMessage(Message message, ClientIdentity publisherIdentity, bool includePublisher)
    {
      using (var conn = new SqlConnection(ConnectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("SendMessage");
        // A publisher without a client id is sent as an empty string, so the parameter always
        // carries a value.
        cmd.Parameters.Add("@publisherId", SqlDbType.Char).Value = publisherIdentity.ClientId ?? string.Empty;
        cmd.Parameters.Add("@channel", SqlDbType.NVarChar).Value = message.Channel;
        cmd.Parameters.Add("@messageJson", SqlDbType.NVarChar).Value = message.ToJson();
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = publisherIdentity.DomainKey;
        // Passed to the script as a bit; the script decides whether the publisher itself is
        // counted among the recipients.
        cmd.Parameters.Add("@includePublisher", SqlDbType.Bit).Value = includePublisher;
        conn.Open();

        cmd.ExecuteNonQuery();
      }

      return true;
    }

    /// <summary>
    /// Three phases: read every message row from GetMessages, compute in memory which of the given
    /// clients are new recipients, then send those recipients back through ReceiveMessages in one
    /// batch.
    /// </summary>
    public override ClientMessages GetClientMessages(ClientIdentity[] clientIdentities)
    {
      ClientMessages clientMessages = new ClientMessages();
      List<ActiveMessage> newActiveMessages = new List<ActiveMessage>();
      using (var conn = new SqlConnection(ConnectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetMessages");
        conn.Open();

        // CloseConnection closes the connection as soon as the reader is disposed, before the
        // in-memory work below begins.
        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
          while (reader.Read())
          {
            newActiveMessages.Add(
              new ActiveMessage
              {
                Id = reader.GetInt64(0),
                MessageJson = reader.GetString(1),
                SentClientIdsZip = reader.GetString(2),
                ReceivedClientIdsZip = reader.GetString(3)
              });
          }
      }

      // Keyed by ClientId; if two identities share an id, the later one replaces the earlier and
      // is the one that receives messages.
      Dictionary<string, ClientIdentity> activeClients = new Dictionary<string, ClientIdentity>();
      foreach (ClientIdentity clientIdentity in clientIdentities)
        activeClients[clientIdentity.ClientId] = clientIdentity;

      List<ActiveMessage> receivedActiveMessages = new List<ActiveMessage>();
      foreach (ActiveMessage activeMessage in newActiveMessages)
      {
        // Build list of receiving clients per active message.

        activeMessage.SentClientIds = new string[activeMessage.SentClientIdsZip.Length / 32];
        // Integer division drops a trailing partial id; for example a 70-character string gives 2
        // ids and its last 6 characters are ignored.
        activeMessage.ReceivedClientIds = new string[activeMessage.ReceivedClientIdsZip.Length / 32];

        for (int i = 0; i < activeMessage.SentClientIds.Length; i++)
          activeMessage.SentClientIds[i] = activeMessage.SentClientIdsZip.Substring(i * 32, 32);
        for (int i = 0; i < activeMessage.ReceivedClientIds.Length; i++)
          activeMessage.ReceivedClientIds[i] = activeMessage.ReceivedClientIdsZip.Substring(i * 32, 32);

        // For example, sent {A,B,C}, received {A} and active clients {B,D} gives {B,C}, then {B}:
        // only B receives the message on this call.
        activeMessage.NewClientIds = new HashSet<string>(activeMessage.SentClientIds);
        activeMessage.NewClientIds.ExceptWith(activeMessage.ReceivedClientIds);
        activeMessage.NewClientIds.IntersectWith(activeClients.Keys);

        // Messages with no new recipients are neither deserialized nor written back.
        if (activeMessage.NewClientIds.Count > 0)
        {
          activeMessage.Message = Message.FromJson(activeMessage.MessageJson);
          foreach (string clientId in activeMessage.NewClientIds)
          {
            var clientIdentity = activeClients[clientId];
            // The first message for a client creates its list; later messages are appended in the
            // order the GetMessages rows arrived.
            if (!clientMessages.ContainsClientIdentity(clientIdentity))
              clientMessages.Add(clientIdentity, new List<Message> {activeMessage.Message});
            else
              clientMessages[clientIdentity].Add(activeMessage.Message);
          }

          receivedActiveMessages.Add(activeMessage);
          // Re-encodes the new recipients in the same 32-character concatenated format, in the
          // set's enumeration order.
          activeMessage.NewClientIdsZip = String.Join("", activeMessage.NewClientIds.ToArray());
        }
      }

      // Skips the second round trip when no client received anything new.
      if (receivedActiveMessages.Count > 0)
      {
        using (var conn = new SqlConnection(ConnectionString))
        using (var cmd = conn.CreateCommand())
        {
          cmd.CommandText = GetEmbeddedSql("ReceiveMessages");
          // One XML fragment lists, for each message, its id and the ids newly delivered to, so
          // the script can add them to that message's received list.
          cmd.Parameters.Add("@updates", SqlDbType.Xml).Value = MessageUpdatesToXml(receivedActiveMessages);
          conn.Open();

          cmd.ExecuteNonQuery();
        }
      }

      // Clients with no new messages are absent from the result rather than mapped to an empty
      // list.
      return clientMessages;
    }

    #region Internals

    /// <summary>
    /// Runs the CheckClients script once; whatever it creates or verifies is defined entirely by
    /// the script text.
    /// </summary>
    internal static void _CheckClients(string connectionString)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("CheckClients");
        conn.Open();

        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Runs two scripts on one open connection: the subscriptions check first, then the index
    /// script, which depends on whatever the first one sets up.
    /// </summary>
    internal static void _CheckSubscriptions(string connectionString)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("CheckSubscriptions");
        conn.Open();

        cmd.ExecuteNonQuery();

        cmd.CommandText = GetEmbeddedSql("CheckSubscriptionsIndex");

        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Same two-step pattern as the subscription check, for the binds table and then its index.
    /// </summary>
    internal static void _CheckBinds(string connectionString)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("CheckBinds");
        conn.Open();

        cmd.ExecuteNonQuery();

        cmd.CommandText = GetEmbeddedSql("CheckBindsIndex");

        cmd.ExecuteNonQuery();
      }
    }

    internal static void _CheckMessages(string connectionString)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("CheckMessages");
        conn.Open();

        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Returns true only when the script reports exactly one affected row; zero or several rows
    /// both give false.
    /// </summary>
    internal static bool _ConnectClient(string connectionString, ClientIdentity clientIdentity)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("ConnectClient");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
        conn.Open();

        return cmd.ExecuteNonQuery() == 1;
      }
    }

    /// <summary>
    /// The script's scalar result is cast to int; 1 returns the caller's own array unchanged, any
    /// other value returns null.
    /// </summary>
    internal static Record[] _BindClient(string connectionString, ClientIdentity clientIdentity, Record[] records)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("BindClient");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        // Records travel as an XML fragment built by RecordsToXml.
        cmd.Parameters.Add("@records", SqlDbType.Xml).Value = RecordsToXml(records);
        conn.Open();

        return (int) cmd.ExecuteScalar() == 1 ? records : null;
      }
    }

    /// <summary>
    /// Reads a success flag from the first result set and returns null when it is not 1; otherwise
    /// reads the removed records' stored values from the second result set and writes them into the
    /// caller's records.
    /// </summary>
    internal static Record[] _UnbindClient(string connectionString, ClientIdentity clientIdentity, Record[] records)
    {
      List<Record> boundRecords = new List<Record>();
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("UnbindClient");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        cmd.Parameters.Add("@records", SqlDbType.Xml).Value = RecordsToXml(records);
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
        {
          // The first result set is read as exactly one row whose first column is the success
          // flag.
          reader.Read();

          bool unbound = reader.GetInt32(0) == 1;
          if (!unbound)
            return null;

          // The second result set holds key, private flag and value JSON for each record that was
          // unbound.
          reader.NextResult();

          while (reader.Read())
            boundRecords.Add(
              new Record
                {
                  Key = reader.GetString(0)
                  , Private = reader.GetBoolean(1)
                  , ValueJson = reader.IsDBNull(2) ? null : reader.GetString(2)
                });
        }
      }

      // Mutates and returns the caller's own Record objects; a record with no matching key in the
      // result keeps its existing Private and ValueJson.
      foreach (var record in records)
      {
        var @record = record;
        // Linear search per record, so n records against m result rows cost n times m key
        // comparisons.
        var boundRecord = boundRecords.FirstOrDefault(x => x.Key == @record.Key);
        if (boundRecord != null)
        {
          record.Private = boundRecord.Private;
          record.ValueJson = boundRecord.ValueJson;
        }
      }

      return records;
    }

    /// <summary>
    /// The scalar result 1 returns the caller's channel array; any other value returns null.
    /// </summary>
    internal static string[] _SubscribeClient(string connectionString, ClientIdentity clientIdentity, string[] channels)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("SubscribeClient");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
        cmd.Parameters.Add("@channels", SqlDbType.Xml).Value = ChannelsToXml(channels);
        conn.Open();

        return (int) cmd.ExecuteScalar() == 1 ? channels : null;
      }
    }

    /// <summary>
    /// Same success rule as subscribing: 1 returns the channels, anything else returns null.
    /// </summary>
    internal static string[] _UnsubscribeClient(string connectionString, ClientIdentity clientIdentity, string[] channels)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("UnsubscribeClient");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        cmd.Parameters.Add("@channels", SqlDbType.Xml).Value = ChannelsToXml(channels);
        conn.Open();

        return (int) cmd.ExecuteScalar() == 1 ? channels : null;
      }
    }

    /// <summary>
    /// True only when exactly one row is affected, as in ConnectClient.
    /// </summary>
    internal static bool _DisconnectClient(string connectionString, ClientIdentity clientIdentity)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("DisconnectClient");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        conn.Open();

        return cmd.ExecuteNonQuery() == 1;
      }
    }

    /// <summary>
    /// Reads three result sets in order: subscriptions of the removed clients, their bound records,
    /// then the removed clients themselves. The first two are grouped by client id so they can be
    /// attached when the third is read.
    /// </summary>
    internal static IdledClient[] _DisconnectIdleClients(string connectionString, int allowedInactivity)
    {
      List<IdledClient> idledClients = new List<IdledClient>();
      Dictionary<string, SubscribedChannels> allSubscribedChannels = new Dictionary<string, SubscribedChannels>();
      Dictionary<string, BoundRecords> allBoundRecords = new Dictionary<string, BoundRecords>();

      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("DisconnectIdleClients");
        cmd.Parameters.Add("@allowedInactivity", SqlDbType.Int).Value = allowedInactivity;
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
        {
          // First result set: one row per client id and channel pair.
          while (reader.Read())
          {
            var clientId = reader.GetString(0);
            var channel = reader.GetString(1);

            if (allSubscribedChannels.ContainsKey(clientId))
              allSubscribedChannels[clientId].Add(channel);
            else
              allSubscribedChannels[clientId] = new SubscribedChannels {channel};
          }
          reader.NextResult();
          // Second result set: client id, record key, private flag and nullable value JSON.
          while (reader.Read())
          {
            var clientId = reader.GetString(0);
            var key = reader.GetString(1);
            var priv = reader.GetBoolean(2);
            var valueJson = reader.IsDBNull(3) ? null : reader.GetString(3);

            if (allBoundRecords.ContainsKey(clientId))
              allBoundRecords[clientId].Add(key, new Record {Key = key, Private = priv, ValueJson = valueJson});
            else
            {
              var boundRecords = allBoundRecords[clientId] = new BoundRecords();
              boundRecords.Add(key, new Record {Key = key, Private = priv, ValueJson = valueJson});
            }
          }
          reader.NextResult();
          // Third result set: one row per removed client, with its id and domain key.
          while (reader.Read())
          {
            var clientId = reader.GetString(0);
            var domainKey = reader.GetString(1);
            var clientIdentity = new ClientIdentity(clientId, domainKey);
            idledClients.Add(
              new IdledClient
                {
                  Identity = new ClientIdentity(clientId, domainKey)
                  , BoundRecords = allBoundRecords.ContainsKey(clientId) ? allBoundRecords[clientId] : null
                  , SubscribedChannels = allSubscribedChannels.ContainsKey(clientId) ? allSubscribedChannels[clientId] : null
                });
          }
        }
      }
      return idledClients.ToArray();
    }

    /// <summary>
    /// Returns false with both outputs null when the script's first result set has no rows;
    /// otherwise returns true with the client's records and channels.
    /// </summary>
    internal static bool _VerifyClientExists(string connectionString, ClientIdentity clientIdentity,
      out BoundRecords boundRecords, out SubscribedChannels subscribedChannels)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("VerifyClientExists");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        conn.Open();

        using (var reader = cmd.ExecuteReader())
        {
          // HasRows looks only at the first result set, so an existing client must yield at least
          // one row there even when it has no records.
          if (!reader.HasRows)
          {
            boundRecords = null;
            subscribedChannels = null;
            return false;
          }
          
          boundRecords = new BoundRecords();
          while (reader.Read())
            if (!reader.IsDBNull(1))
            {
              var key = reader.GetString(1);
              var priv = reader.GetBoolean(2);
              var valueJson = reader.IsDBNull(3) ? null : reader.GetString(3);
              boundRecords.Add(key, new Record { Key = key, Private = priv, ValueJson = valueJson });
            }

          // The second result set carries channel names in column 1, with nulls skipped in the
          // same way.
          reader.NextResult();
          subscribedChannels = new SubscribedChannels();
          while (reader.Read())
            if (!reader.IsDBNull(1))
            {
              var channel = reader.GetString(1);
              subscribedChannels.Add(channel);
            }

          return true;
        }
      }
    }

    internal static bool _KeepClientAlive(string connectionString, ClientIdentity clientIdentity)
    {
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("KeepClientAlive");
        cmd.Parameters.Add("@clientId", SqlDbType.Char).Value = clientIdentity.ClientId;
        conn.Open();

        return cmd.ExecuteNonQuery() == 1;
      }
    }

    /// <summary>
    /// A null scalar result becomes 0; any other result must be an int for the cast to succeed.
    /// </summary>
    internal static int _GetClientCount(string connectionString, string domainKey)
    {
      object result;
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetClientCount");
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = domainKey;
        conn.Open();

        result = cmd.ExecuteScalar();
      }

      return result == null ? 0 : (int) result;
    }

    /// <summary>
    /// Same null-to-zero rule as GetClientCount, filtered by channel as well as domain key.
    /// </summary>
    internal static int _GetSubscribedClientCount(string connectionString, string channel, string domainKey)
    {
      object result;
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetSubscribedClientCount");
        cmd.Parameters.Add("@channel", SqlDbType.NVarChar).Value = channel;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = domainKey;
        conn.Open();

        result = cmd.ExecuteScalar();
      }

      return result == null ? 0 : (int) result;
    }

    /// <summary>
    /// Collects the first column of every row, in the order the script returns them.
    /// </summary>
    internal static string[] _GetClientIds(string connectionString, string domainKey)
    {
      List<string> list = new List<string>();
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetClientIds");
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = domainKey;
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
        {
          while (reader.Read())
            list.Add(reader.GetString(0));
          return list.ToArray();
        }
      }
    }

    /// <summary>
    /// Same as GetClientIds but filtered by channel as well as domain key.
    /// </summary>
    internal static string[] _GetSubscribedClientIds(string connectionString, string channel, string domainKey)
    {
      var list = new List<string>();
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetSubscribedClientIds");
        cmd.Parameters.Add("@channel", SqlDbType.NVarChar).Value = channel;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = domainKey;
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
        {
          while (reader.Read())
            list.Add(reader.GetString(0));
          return list.ToArray();
        }
      }
    }

    /// <summary>
    /// Groups rows by client id into bound records; a row with null in column 1 stands for a
    /// subscribed client with no records.
    /// </summary>
    internal static SubscribedClient[] _GetSubscribedClients(string connectionString, string channel, string domainKey)
    {
      Dictionary<string, BoundRecords> rawClients = new Dictionary<string, BoundRecords>();
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetSubscribedClients");
        cmd.Parameters.Add("@channel", SqlDbType.NVarChar).Value = channel;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = domainKey;
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
        {
          while (reader.Read())
          {
            string clientId = reader.GetString(0);
            // This assignment replaces any entry already built for the client; for example rows
            // (X, k1) then (X, null) leave X with an empty set.
            if (reader.IsDBNull(1))
              rawClients[clientId] = new BoundRecords();
            else
            {
              var key = reader.GetString(1);
              bool priv = reader.GetBoolean(2);
              var valueJson = reader.IsDBNull(3) ? null : reader.GetString(3);

              if (rawClients.ContainsKey(clientId))
                rawClients[clientId].Add(key, new Record { Key = key, Private = priv, ValueJson = valueJson });
              else
              {
                var boundRecords = rawClients[clientId] = new BoundRecords();
                boundRecords.Add(key, new Record { Key = key, Private = priv, ValueJson = valueJson });
              }
            }
          }
        }
      }

      List<SubscribedClient> clients = new List<SubscribedClient>();
      // Builds one SubscribedClient per distinct client id in dictionary enumeration order.
      foreach (var clientId in rawClients.Keys)
        clients.Add(new SubscribedClient {Id = clientId, BoundRecords = rawClients[clientId]});

      return clients.ToArray();
    }

    /// <summary>
    /// Collects non-null channel names from column 1; an unknown client gives an empty collection,
    /// never null.
    /// </summary>
    internal static SubscribedChannels _GetSubscribedChannels(string connectionString, ClientIdentity clientIdentity)
    {
      SubscribedChannels subscribedChannels = new SubscribedChannels();
      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetSubscribedChannels");
        cmd.Parameters.Add("@clientId", SqlDbType.NVarChar).Value = clientIdentity.ClientId;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
          if (reader.HasRows)
            while (reader.Read())
              if (!reader.IsDBNull(1))
                subscribedChannels.Add(reader.GetString(1));
      }

      return subscribedChannels;
    }

    /// <summary>
    /// Collects non-null records from columns 1 to 3; an unknown client gives an empty collection,
    /// never null.
    /// </summary>
    internal static BoundRecords _GetBoundRecords(string connectionString, ClientIdentity clientIdentity)
    {
      BoundRecords boundRecords = new BoundRecords();

      using (var conn = new SqlConnection(connectionString))
      using (var cmd = conn.CreateCommand())
      {
        cmd.CommandText = GetEmbeddedSql("GetBoundRecords");
        cmd.Parameters.Add("@clientId", SqlDbType.NVarChar).Value = clientIdentity.ClientId;
        cmd.Parameters.Add("@domainKey", SqlDbType.NVarChar).Value = clientIdentity.DomainKey;
        conn.Open();

        using (var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
          if (reader.HasRows)
            while (reader.Read())
              if (!reader.IsDBNull(1))
              {
                var key = reader.GetString(1);
                var priv = reader.GetBoolean(2);
                var valueJson = reader.IsDBNull(3) ? null : reader.GetString(3);

                boundRecords.Add(key, new Record {Key = key, Private = priv, ValueJson = valueJson});
              }
      }

      return boundRecords;
    }

    /// <summary>
    /// Wraps each escaped channel in a c element with no root element; for example "a&amp;b"
    /// becomes "&lt;c&gt;a&amp;amp;b&lt;/c&gt;", and an empty list gives an empty string.
    /// </summary>
    private static string ChannelsToXml(IEnumerable<string> channels)
    {
      StringBuilder xmlBuilder = new StringBuilder();
      foreach (var channel in channels)
        xmlBuilder.Append("<c>" + SecurityElement.Escape(channel) + "</c>");
      return xmlBuilder.ToString();
    }

    /// <summary>
    /// Writes one r element per record with escaped key, a p flag that is "1" only when Private
    /// holds true (null or false give "0"), and the escaped value JSON.
    /// </summary>
    private static string RecordsToXml(IEnumerable<Record> records)
    {
      StringBuilder xmlBuilder = new StringBuilder();
      foreach (var record in records)
        xmlBuilder.Append("<r>" +
                          "<k>" + SecurityElement.Escape(record.Key) + "</k>" +
                          "<p>" + (record.Private.GetValueOrDefault() && record.Private != null ? "1" : "0") + "</p>" +
                          "<v>" + SecurityElement.Escape(record.ValueJson) + "</v>" +
                          "</r>");
      return xmlBuilder.ToString();
    }

    /// <summary>
    /// Writes one u element per message with its numeric id and concatenated new recipient ids; for
    /// example id 7 with two new clients gives "&lt;u&gt;&lt;i&gt;7&lt;/i&gt;&lt;n&gt;" followed by
    /// 64 characters and "&lt;/n&gt;&lt;/u&gt;".
    /// </summary>
    private static string MessageUpdatesToXml(IEnumerable<ActiveMessage> activeMessages)
    {
      StringBuilder xmlBuilder = new StringBuilder();
      foreach (var activeMessage in activeMessages)
        xmlBuilder.Append("<u>" + "<i>" + activeMessage.Id + "</i>" + "<n>" + activeMessage.NewClientIdsZip + "</n>" + "</u>");
      return xmlBuilder.ToString();
    }

    #endregion
  }
}
