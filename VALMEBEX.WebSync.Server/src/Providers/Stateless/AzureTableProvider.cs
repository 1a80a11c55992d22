/*
 * Stores a sync server's clients, their subscriptions, their bound records and their pending
 * messages in five Azure storage tables, so the provider object holds no per-client state of its
 * own. Each provider method builds fresh service contexts from the shared credentials and
 * endpoint, reads the rows it needs, and writes its changes through those contexts. Most
 * per-client operations look up the client row first and stop when it is missing. Publishing
 * writes message rows that hold concatenated recipient ids. GetClientMessages subtracts the ids
 * recorded in delivered rows, hands out what remains and periodically purges old rows. Two static
 * helpers pack and unpack those fixed-width id strings.
 */
using System;
using System.Text;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure;
using VALMEBEX.WebSync.Core;
using VALMEBEX.WebSync.Server.Providers.AzureTable;
using VALMEBEX.WebSync.Server.Providers.Stateless.AzureTable;
using Encoder = VALMEBEX.WebSync.Server.Providers.AzureTable.Encoder;

namespace VALMEBEX.WebSync.Server.Providers.Stateless
{
    /// <summary>
    /// The instance state is the connection settings and the message lifespan, both fixed after
    /// construction; the one mutable static, the call counter, is updated with Interlocked.
    /// </summary>
    public class AzureTableProvider : StatelessProvider
    {
        private StorageCredentialsAccountAndKey Credentials;
        private String TableEndpoint;
        /// <summary>
        /// Milliseconds an undelivered published row may age before the periodic cleanup in
        /// GetClientMessages removes it; for example, intervals of 1000, 5000 and 2000 give 8000
        /// ms. It is read from the configuration once per instance.
        /// </summary>
        private int PublishedMessageLifespan = Config.Current.Server.DistributeInterval + Config.Current.Server.ReconnectInterval + Config.Current.Server.LatencyBuffer;
        /// <summary>
        /// Shared by all instances; GetClientMessages increments it atomically and runs the
        /// stale-message cleanup when it reaches a multiple of CleanupMessagesCycle.
        /// </summary>
        private static int GetClientMessagesCallCount = 0;
        /// <summary>
        /// Cleanup period counted in calls: on a 4-processor machine it is 28, so every 28th
        /// GetClientMessages call in the process sweeps old rows.
        /// </summary>
        private static int CleanupMessagesCycle = Environment.ProcessorCount * 7;
        /// <summary>
        /// Width of one client id, taken from a freshly generated id. Ids are concatenated without
        /// separators, so SplitClientIds only recovers them correctly when every stored id has
        /// exactly this length.
        /// </summary>
        private static int ClientIdLength = Provider.NewClientId().Length;
        /// <summary>
        /// Most ids packed into one joined string, which keeps each string at or below 65536
        /// characters; with 36-character ids this is 1820 by integer division, using 65520
        /// characters.
        /// </summary>
        private static int ClientIdsMaxCount = 65536 / ClientIdLength;

        /// <summary>
        /// Reads the credentials and table base address from the settings. When the manage-tables
        /// setting is on, the tables are prepared during construction, so constructing the provider
        /// then makes storage calls.
        /// </summary>
        public AzureTableProvider(NameValueCollection settings)
        {
            Credentials = Settings.GetCredentials(settings);
            TableEndpoint = Settings.GetTableBaseAddress(settings);
            var manageTables = Settings.GetManageTables(settings);
            if (manageTables)
            {
                ManageTables();
            }
        }

        /// <summary>
        /// For each of the five tables, calls CreateIfNotExist and then inserts and deletes one
        /// throwaway entity with random keys, so the table is left without that entity. An
        /// exception from any step propagates out of the constructor, and the later tables are not
        /// touched.
        /// </summary>
        private void ManageTables()
        {
            var clientContext = new ClientServiceContext(TableEndpoint, Credentials);
            clientContext.CreateIfNotExist();
            var clientEntity = new ClientEntity() { DomainKey = Guid.NewGuid().ToString(), ClientId = Provider.NewClientId(), };
            clientContext.Insert(clientEntity, true);
            clientContext.Delete(clientEntity, true);

            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            subscriptionContext.CreateIfNotExist();
            var subscriptionEntity = new SubscriptionEntity() { DomainKey = Guid.NewGuid().ToString() };
            subscriptionContext.Insert(subscriptionEntity, true);
            subscriptionContext.Delete(subscriptionEntity, true);

            var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);
            bindingContext.CreateIfNotExist();
            var bindingEntity = new BindingEntity() { DomainKey = Guid.NewGuid().ToString() };
            bindingContext.Insert(bindingEntity, true);
            bindingContext.Delete(bindingEntity, true);

            var publishedMessageContext = new PublishedMessageServiceContext(TableEndpoint, Credentials);
            publishedMessageContext.CreateIfNotExist();
            var publishedMessageEntity = new PublishedMessageEntity() { MessageId = Guid.NewGuid().ToString() };
            publishedMessageContext.Insert(publishedMessageEntity, true);
            publishedMessageContext.Delete(publishedMessageEntity, true);

            var deliveredMessageContext = new DeliveredMessageServiceContext(TableEndpoint, Credentials);
            deliveredMessageContext.CreateIfNotExist();
            var deliveredMessageEntity = new DeliveredMessageEntity();
            deliveredMessageContext.Insert(deliveredMessageEntity, true);
            deliveredMessageContext.Delete(deliveredMessageEntity, true);
        }

        #region Provider

        /// <summary>
        /// No setup or teardown is needed: no connection is held between calls, because every
        /// method opens its own service contexts.
        /// </summary>
        public override void Startup() { }

        public override void Shutdown() { }

        /// <summary>
        /// Writes a client row keyed by domain and client id without first checking for an existing
        /// row. Returns true whenever the insert returns without throwing.
        /// </summary>
        public override Boolean ConnectClient(ClientIdentity clientIdentity)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            ctx.Insert(new ClientEntity() { ClientId = clientIdentity.ClientId, DomainKey = clientIdentity.DomainKey }, true);
            return true;
        }

        /// <summary>
        /// Upserts each given record as a binding row for the client. The client's existing
        /// bindings are loaded once, and each record is matched by Key against that list. Returns
        /// null when the client row is missing; otherwise returns the same records array unchanged.
        /// </summary>
        public override Record[] BindClient(ClientIdentity clientIdentity, Record[] records)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            // With no client row, nothing is written.
            if (clientEntity == null) { return null; }

            var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);
            // This list is not refreshed inside the loop, so matching only sees bindings that
            // existed before the call.
            var bindingEntities = bindingContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            var save = false;

            foreach (var recordClosure in records)
            {
                var record = recordClosure; //C# needs a local scoped record closure, for the lambda below

                var bindingEntity = bindingEntities.FirstOrDefault(x => x.Key == record.Key);
                // record.Private is read through Value on both paths, so each record must have
                // Private set before it is bound.
                if (bindingEntity == null)
                {
                    bindingContext.Insert(new BindingEntity()
                    {
                        ClientId = clientIdentity.ClientId,
                        DomainKey = clientIdentity.DomainKey,
                        Key = record.Key,
                        Private = record.Private.Value,
                        ValueJson = record.ValueJson
                    }, false);
                    save = true;
                }
                else
                {
                    bindingEntity.Private = record.Private.Value;
                    bindingEntity.ValueJson = record.ValueJson;
                    bindingContext.Update(bindingEntity, false);
                    save = true;
                }
            }

            // Every insert and update is added with false and then written by this one Save(true)
            // call. With an empty records array, no save is made.
            if (save)
            {
                bindingContext.Save(true);
            }

            return records;
        }

        /// <summary>
        /// Removes each bound record and copies its stored value and privacy back into the returned
        /// record. Returns null when the client row is not found.
        /// </summary>
        public override Record[] UnbindClient(ClientIdentity clientIdentity, Record[] records)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            if (clientEntity == null) { return null; }

            var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);
            var bindingEntities = bindingContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            var save = false;

            foreach (var recordClosure in records)
            {
                var record = recordClosure; //C# needs a local scoped record closure, for the lambda below

                // Records with no stored binding are returned as passed in. Only matched records
                // get their stored value and privacy copied back and their row deleted.
                var bindingEntity = bindingEntities.FirstOrDefault(x => x.Key == record.Key);
                if (bindingEntity != null)
                {
                    record.ValueJson = bindingEntity.ValueJson;
                    record.Private = bindingEntity.Private;
                    bindingContext.Delete(bindingEntity, false);
                    save = true;
                }
            }

            if (save)
            {
                bindingContext.Save(true);
            }

            return records;
        }

        /// <summary>
        /// Adds a subscription row for each channel the client does not already have, checked
        /// against the rows loaded before the loop. Returns null when the client row is missing;
        /// otherwise returns the input channels, including ones that were already subscribed.
        /// </summary>
        public override String[] SubscribeClient(ClientIdentity clientIdentity, String[] channels)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            if (clientEntity == null) { return null; }

            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            var save = false;

            foreach (var channel in channels)
            {
                if (!subscriptionEntities.Exists(x => x.Channel == channel))
                {
                    subscriptionContext.Insert(new SubscriptionEntity()
                    {
                        Channel = channel,
                        ClientId = clientIdentity.ClientId,
                        DomainKey = clientIdentity.DomainKey,
                    }, false);
                    save = true;
                }
            }

            if (save)
            {
                subscriptionContext.Save(true);
            }

            return channels;
        }

        /// <summary>
        /// Deletes the client's stored subscriptions whose channel appears in channels. Channels
        /// the client was not subscribed to are ignored but still appear in the returned array.
        /// Returns null when the client row is missing.
        /// </summary>
        public override String[] UnsubscribeClient(ClientIdentity clientIdentity, String[] channels)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            if (clientEntity == null) { return null; }

            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            var save = false;

            // Looping over the stored rows rather than the input means every stored row for a
            // listed channel is removed, even if that channel was stored more than once.
            foreach (var subscriptionEntity in subscriptionEntities)
            {
                if (channels.Contains(subscriptionEntity.Channel))
                {
                    subscriptionContext.Delete(subscriptionEntity, false);
                    save = true;
                }
            }

            if (save)
            {
                subscriptionContext.Save(true);
            }

            return channels;
        }

        /// <summary>
        /// Deletes the client row at once, then deletes its subscription rows. Returns false only
        /// when the client row is missing.
        /// </summary>
        public override Boolean DisconnectClient(ClientIdentity clientIdentity)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);

            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            if (clientEntity == null) { return false; }

            ctx.Delete(clientEntity, true);

            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            // Save is called only when there is at least one subscription row to delete.
            if (subscriptionEntities.Count > 0)
            {
                foreach (var subscriptionEntity in subscriptionEntities)
                {
                    subscriptionContext.Delete(subscriptionEntity, false);
                }

                subscriptionContext.Save(true);
            }

            return true;
        }

        /// <summary>
        /// allowedInactivity is in milliseconds: with 30000, every client whose LastActivity is
        /// earlier than now minus 30 seconds is removed. The query has no domain filter, so idle
        /// clients of every domain are handled in one call. Client rows are deleted and saved
        /// first. Then each removed client's subscriptions and bindings are collected into its
        /// IdledClient and deleted.
        /// </summary>
        public override IdledClient[] DisconnectIdleClients(Int32 allowedInactivity)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);

            var minDateTime = DateTime.UtcNow.AddMilliseconds(-allowedInactivity);
            var clientEntities = ctx.Select(x => x.LastActivity < minDateTime);
            var save = false;

            foreach (var clientEntity in clientEntities)
            {
                ctx.Delete(clientEntity, false);
                save = true;
            }

            if (save)
            {
                ctx.Save(true);
            }

            var idledClients = new List<IdledClient>();

            // The list loaded before the deletes is reused, so each removed client is still
            // available here to build its IdledClient.
            if (clientEntities.Count > 0)
            {
                var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
                var saveSubscriptions = false;
                var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);
                var saveBindings = false;

                foreach (var clientEntity in clientEntities)
                {
                    var subscribedChannels = new SubscribedChannels();
                    var boundRecords = new BoundRecords();

                    // The client row's PartitionKey is compared as stored, instead of passing
                    // DomainKey through Encoder.Encode again.
                    var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == clientEntity.PartitionKey && x.ClientId == clientEntity.ClientId);

                    foreach (var subscriptionEntity in subscriptionEntities)
                    {
                        subscribedChannels.Add(subscriptionEntity.Channel);
                        subscriptionContext.Delete(subscriptionEntity, false);
                        saveSubscriptions = true;
                    }

                    var bindingEntities = bindingContext.Select(x => x.PartitionKey == clientEntity.PartitionKey && x.ClientId == clientEntity.ClientId);

                    foreach (var bindingEntity in bindingEntities)
                    {
                        // BoundRecords is keyed by record Key. A Record is rebuilt from each row
                        // before that row is queued for deletion.
                        boundRecords.Add(bindingEntity.Key, new Record() { Key = bindingEntity.Key, Private = bindingEntity.Private, ValueJson = bindingEntity.ValueJson });
                        bindingContext.Delete(bindingEntity, false);
                        saveBindings = true;
                    }

                    idledClients.Add(new IdledClient() { Identity = new ClientIdentity(clientEntity.ClientId, clientEntity.DomainKey), BoundRecords = boundRecords, SubscribedChannels = subscribedChannels });
                }

                // The subscriptions and bindings of all idle clients are written with one save per
                // table, after the loop.
                if (saveSubscriptions)
                {
                    subscriptionContext.Save(true);
                }

                if (saveBindings)
                {
                    bindingContext.Save(true);
                }
            }

            return idledClients.ToArray();
        }

        /// <summary>
        /// Finds every subscription row in the publisher's domain for the message's channel,
        /// optionally drops the publisher's own rows, and stores the message once per chunk of
        /// recipient ids. For example, if ClientIdsMaxCount were 1820 and there were 4000
        /// recipients, three rows would be written with 1820, 1820 and 360 ids, each with its own
        /// MessageId and its own copy of the message JSON. Returns true in every case, including
        /// when there are no recipients and nothing is written.
        /// </summary>
        public override Boolean PublishMessage(Message message, ClientIdentity publisherIdentity, Boolean includePublisher)
        {
            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(publisherIdentity.DomainKey) && x.Channel == message.Channel);

            if (!includePublisher)
            {
                // Matching by client id alone is enough here, because the query already limited
                // the rows to the publisher's domain.
                subscriptionEntities.RemoveAll(x => x.ClientId == publisherIdentity.ClientId);
            }

            if (subscriptionEntities.Count > 0)
            {
                var publishedMessageContext = new PublishedMessageServiceContext(TableEndpoint, Credentials);

                var joinedClientIdsList = JoinClientIds(subscriptionEntities.ConvertAll(x => x.ClientId));

                foreach (var joinedClientIds in joinedClientIdsList)
                {
                    publishedMessageContext.Insert(new PublishedMessageEntity()
                    {
                        ClientIds = joinedClientIds,
                        DomainKey = publisherIdentity.DomainKey,
                        MessageJson = message.ToJson(),
                        MessageId = Guid.NewGuid().ToString(),
                    }, false);
                }

                publishedMessageContext.Save(true);
            }

            return true;
        }

        /// <summary>
        /// Collects pending messages for the given clients and records them as delivered, so later
        /// calls do not return them again. Both tables are read in full, across all domains. A
        /// message's pending recipients are its joined ClientIds minus the ids in every delivered
        /// row with the same MessageId. Returns null only when no published rows with ClientIds
        /// exist; otherwise returns a ClientMessages, which may be empty.
        /// </summary>
        public override ClientMessages GetClientMessages(ClientIdentity[] clientIdentities)
        {
            var publishedMessageContext = new PublishedMessageServiceContext(TableEndpoint, Credentials);
            // Rows without ClientIds are filtered out here, so they take no part in delivery or in
            // the later cleanup.
            var publishedMessageEntities = publishedMessageContext.SelectAll().Where(p => p.ClientIds != null).ToList();
            var hasChanged = false;

            if (publishedMessageEntities.Count == 0) { return null; }

            var publishedMessageEntitiesById = new Dictionary<String, PublishedMessageEntity>(publishedMessageEntities.Count);

            foreach (var publishedMessageEntity in publishedMessageEntities)
            {
                // InternalClientIds starts as the full recipient set and shrinks as delivered ids
                // and non-requested ids are removed below.
                publishedMessageEntity.InternalClientIds = new HashSet<String>(SplitClientIds(publishedMessageEntity.ClientIds));
                publishedMessageEntitiesById[publishedMessageEntity.MessageId] = publishedMessageEntity;
            }

            var deliveredMessageContext = new DeliveredMessageServiceContext(TableEndpoint, Credentials);
            var deliveredMessageEntities = deliveredMessageContext.SelectAll();
            var hasChanged2 = false;

            foreach (var deliveredMessageEntity in deliveredMessageEntities)
            {
                // Delivered rows whose message is no longer in the published table are skipped and
                // left in place.
                if (publishedMessageEntitiesById.ContainsKey(deliveredMessageEntity.MessageId))
                {
                    var publishedMessageEntity = publishedMessageEntitiesById[deliveredMessageEntity.MessageId];

                    if (publishedMessageEntity.InternalDeliveredMessageEntities == null)
                    { 
                        publishedMessageEntity.InternalDeliveredMessageEntities = new List<DeliveredMessageEntity>() { deliveredMessageEntity }; 
                    }
                    else
                    {
                        publishedMessageEntity.InternalDeliveredMessageEntities.Add(deliveredMessageEntity);
                    }

                    // Example: a message sent to A, B and C, with one delivered row listing A and
                    // C, leaves B as its only pending recipient.
                    foreach (var id in SplitClientIds(deliveredMessageEntity.ClientIds))
                    {
                        publishedMessageEntity.InternalClientIds.Remove(id);
                    }
                }
            }

            // A message whose recipients have all been served is deleted together with every
            // delivered row attached to it. Such entries stay in the dictionary with empty sets,
            // so the loops below skip them.
            foreach (var publishedMessageEntity in publishedMessageEntitiesById.Values.Where(x => x.InternalClientIds.Count == 0))
            {
                publishedMessageContext.Delete(publishedMessageEntity, false);
                hasChanged = true;

                foreach (var deliveredMessageEntity in publishedMessageEntity.InternalDeliveredMessageEntities)
                {
                    deliveredMessageContext.Delete(deliveredMessageEntity, false);
                    hasChanged2 = true;
                }
            }

            var clientMessages = default(ClientMessages);
            // Only ClientId values are compared. The domain of each returned identity comes from
            // the published row, not from the request.
            var clientIdSet = new HashSet<String>(clientIdentities.ToList().ConvertAll(x => x.ClientId));

            // Ids not among the requested clients are dropped from the in-memory sets only, so
            // they stay pending in storage for a later call that asks for them. Walking ToArray
            // copies lets the loops remove from the sets they read.
            foreach (var publishedMessageEntity in publishedMessageEntitiesById.Values.ToArray())
            {
                foreach (var clientId in publishedMessageEntity.InternalClientIds.ToArray())
                {
                    if (!clientIdSet.Contains(clientId))
                    {
                        publishedMessageEntity.InternalClientIds.Remove(clientId);
                    }
                }
            }

            clientMessages = new ClientMessages(clientIdSet.Count);

            foreach (var publishedMessageEntity in publishedMessageEntitiesById.Values)
            {
                if (publishedMessageEntity.InternalClientIds.Count > 0)
                {
                    // The JSON is parsed once per message, and the same Message object is added to
                    // each recipient's list.
                    var message = Message.FromJson(publishedMessageEntity.MessageJson);
                    
                    foreach (var clientId in publishedMessageEntity.InternalClientIds)
                    {
                        var clientIdentity = new ClientIdentity(clientId, publishedMessageEntity.DomainKey);

                        if (clientMessages.ContainsClientIdentity(clientIdentity))
                        {
                            clientMessages[clientIdentity].Add(message);
                        }
                        else
                        {
                            clientMessages.Add(clientIdentity, new List<Message>() { message });
                        }
                    }

                    // ActiveDelivery marks the message as handed out in this call, which exempts
                    // it from the stale cleanup below.
                    publishedMessageEntity.ActiveDelivery = true;
                    // One delivered row per chunk lists the ids just served. The next call
                    // subtracts them and, once every recipient is covered, deletes the message.
                    var joinedClientIdsList = JoinClientIds(publishedMessageEntity.InternalClientIds.ToList());

                    foreach (var joinedClientIds in joinedClientIdsList)
                    {
                        deliveredMessageContext.Insert(new DeliveredMessageEntity()
                            {
                                ClientIds = joinedClientIds,
                                DomainKey = publishedMessageEntity.DomainKey,
                                MessageId = publishedMessageEntity.MessageId,
                            }, false);

                        hasChanged2 = true;
                    }
                }
            }

            // The counter is static and the increment is atomic, so the cleanup cadence counts
            // calls across all instances in the process.
            var callCount = Interlocked.Increment(ref GetClientMessagesCallCount);

            // Cleanup runs only when the count is a multiple of CleanupMessagesCycle; with a cycle
            // of 28, that is calls 28, 56, 84 and so on.
            if (callCount % CleanupMessagesCycle == 0)
            {
                //Remove all stale published messages that have no recipients
                var minTicksValue = DateTime.UtcNow.AddMilliseconds(-PublishedMessageLifespan).Ticks;

                foreach (var publishedMessageEntity in publishedMessageEntitiesById.Values)
                {
                    // A message is deleted only if it was not delivered in this call and was
                    // published before now minus PublishedMessageLifespan. With 8000 ms, a message
                    // published 10 seconds ago and not delivered now is deleted.
                    if (!publishedMessageEntity.ActiveDelivery && publishedMessageEntity.PublishedOn.Ticks < minTicksValue)
                    {
                        publishedMessageContext.Delete(publishedMessageEntity, false);
                        hasChanged = true;

                        // The null check is needed because a message that matched no delivered
                        // rows never got a list.
                        if (publishedMessageEntity.InternalDeliveredMessageEntities != null)
                        {
                            foreach (var deliveredMessageEntity in publishedMessageEntity.InternalDeliveredMessageEntities)
                            {
                                deliveredMessageContext.Delete(deliveredMessageEntity, false);
                                hasChanged2 = true;
                            }
                        }
                    }
                }
            }

            // hasChanged tracks the published table and hasChanged2 the delivered table. Each
            // context is saved only if something was queued in it.
            if (hasChanged)
            {
                publishedMessageContext.Save(true);
            }

            if (hasChanged2)
            {
                deliveredMessageContext.Save(true);
            }

            return clientMessages;
        }

        /// <summary>
        /// Returns false, with both out values null, when the client row is missing. Otherwise
        /// returns true with the client's current bindings and subscription channels read from
        /// storage.
        /// </summary>
        public override Boolean VerifyClientExists(ClientIdentity clientIdentity, out BoundRecords boundRecords, out SubscribedChannels subscribedChannels)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            
            if (clientEntity == null)
            {
                boundRecords = null;
                subscribedChannels = null;
                return false;
            }

            var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);
            var bindingEntities = bindingContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            boundRecords = new BoundRecords();

            foreach (var bindingEntity in bindingEntities)
            {
                boundRecords.Add(bindingEntity.Key, new Record() { Key = bindingEntity.Key, Private = bindingEntity.Private, ValueJson = bindingEntity.ValueJson });
            }

            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            subscribedChannels = new SubscribedChannels();

            foreach (var subscriptionEntity in subscriptionEntities)
            {
                subscribedChannels.Add(subscriptionEntity.Channel);
            }

            return true;
        }

        /// <summary>
        /// Stamps LastActivity with the current UTC time and writes it at once; this is the
        /// timestamp DisconnectIdleClients compares against. Returns false when the client row is
        /// missing.
        /// </summary>
        public override Boolean KeepClientAlive(ClientIdentity clientIdentity)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            if (clientEntity == null) { return false; }

            clientEntity.LastActivity = DateTime.UtcNow;
            ctx.Update(clientEntity, true);

            return true;
        }

        /// <summary>
        /// Counts the client rows in the domain's partition; the whole result list is loaded in
        /// order to count it.
        /// </summary>
        public override Int32 GetClientCount(string domainKey)
        {
            var clientContext = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntities = clientContext.Select(x => x.PartitionKey == Encoder.Encode(domainKey));
            return clientEntities.Count;
        }

        /// <summary>
        /// Counts the subscription rows for the channel in the domain, one per stored row.
        /// </summary>
        public override Int32 GetSubscribedClientCount(String channel, string domainKey)
        {
            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(domainKey) && x.Channel == channel);
            return subscriptionEntities.Count;
        }

        public override String[] GetClientIds(String domainKey)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntities = ctx.Select(x => x.PartitionKey == Encoder.Encode(domainKey));
            return clientEntities.ConvertAll(x => x.ClientId).ToArray();
        }

        public override String[] GetSubscribedClientIds(String channel, string domainKey)
        {
            var ctx = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = ctx.Select(x => x.PartitionKey == Encoder.Encode(domainKey) && x.Channel == channel);
            return subscriptionEntities.ConvertAll(x => x.ClientId).ToArray();
        }

        /// <summary>
        /// Runs a separate binding query for each subscriber of the channel and attaches that
        /// subscriber's bound records. The number of storage queries therefore grows with the
        /// subscriber count.
        /// </summary>
        public override SubscribedClient[] GetSubscribedClients(String channel, string domainKey)
        {
            var ctx = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = ctx.Select(x => x.PartitionKey == Encoder.Encode(domainKey) && x.Channel == channel);
            var subscribedClients = new List<SubscribedClient>();

            var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);

            foreach (var subscriptionEntity in subscriptionEntities)
            {
                var bindingEntities = bindingContext.Select(x => x.PartitionKey == Encoder.Encode(domainKey) && x.ClientId == subscriptionEntity.ClientId);
                var boundRecords = new BoundRecords();

                foreach (var bindingEntity in bindingEntities)
                {
                    boundRecords.Add(bindingEntity.Key, new Record() { Key = bindingEntity.Key, Private = bindingEntity.Private, ValueJson = bindingEntity.ValueJson });
                }

                subscribedClients.Add(new SubscribedClient() { Id = subscriptionEntity.ClientId, BoundRecords = boundRecords });
            }

            return subscribedClients.ToArray();
        }

        /// <summary>
        /// Unlike SubscribeClient, a missing client row yields an empty SubscribedChannels rather
        /// than null.
        /// </summary>
        public override SubscribedChannels GetSubscribedChannels(ClientIdentity clientIdentity)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));
            if (clientEntity == null) { return new SubscribedChannels(); }

            var subscriptionContext = new SubscriptionServiceContext(TableEndpoint, Credentials);
            var subscriptionEntities = subscriptionContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            return new SubscribedChannels(subscriptionEntities.ConvertAll(x => x.Channel));
        }

        /// <summary>
        /// A missing client row yields an empty BoundRecords, not null.
        /// </summary>
        public override BoundRecords GetBoundRecords(ClientIdentity clientIdentity)
        {
            var ctx = new ClientServiceContext(TableEndpoint, Credentials);
            var clientEntity = ctx.First(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.RowKey == Encoder.Encode(clientIdentity.ClientId));

            var boundRecords = new BoundRecords();
            if (clientEntity == null) { return boundRecords; }

            var bindingContext = new BindingServiceContext(TableEndpoint, Credentials);
            var bindingEntities = bindingContext.Select(x => x.PartitionKey == Encoder.Encode(clientIdentity.DomainKey) && x.ClientId == clientIdentity.ClientId);

            foreach (var bindingEntity in bindingEntities)
            {
                boundRecords.Add(bindingEntity.Key, new Record() { Key = bindingEntity.Key, Private = bindingEntity.Private, ValueJson = bindingEntity.ValueJson });
            }

            return boundRecords;
        }
        
        #endregion

        #region Helpers

        /// <summary>
        /// Cuts the joined string into consecutive pieces of width ClientIdLength, and integer
        /// division drops any trailing partial piece. For example, with a width of 36, a
        /// 108-character string gives three ids starting at 0, 36 and 72. An empty string gives an
        /// empty array.
        /// </summary>
        private static String[] SplitClientIds(String joinedClientIds)
        {
            var count = joinedClientIds.Length / ClientIdLength;
            var clientIds = new String[count];

            for (int i = 0; i < count; i++)
            {
                clientIds[i] = joinedClientIds.Substring(i * ClientIdLength, ClientIdLength);
            }

            return clientIds;
        }

        /// <summary>
        /// Packs the ids into as few strings as possible, each holding at most ClientIdsMaxCount
        /// ids. The array size is the ceiling of Count divided by ClientIdsMaxCount: with 5 ids and
        /// a max of 2 it is (5 + 1) / 2 = 3. An empty list gives an empty array.
        /// </summary>
        private static String[] JoinClientIds(List<String> clientIds)
        {
            var joinedClientIds = new String[(clientIds.Count + ClientIdsMaxCount - 1) / ClientIdsMaxCount];
            var sb = default(StringBuilder);

            for (int i = 0; i < clientIds.Count; i++)
            {
                // A new builder starts at each chunk boundary and is sized for that chunk. With 5
                // ids and a max of 2, builders start at i = 0, 2 and 4, with room for 2, 2 and 1
                // ids.
                if (i % ClientIdsMaxCount == 0)
                {
                    var len = Math.Min(ClientIdsMaxCount, clientIds.Count - i);
                    sb = new StringBuilder(len * ClientIdLength);
                }

                sb.Append(clientIds[i]);

                // A chunk is stored when its last slot is filled or the input ends. In the same
                // example, i = 1 fills slot 0, i = 3 fills slot 1, and i = 4 fills slot 2 with one
                // id.
                if (i == clientIds.Count - 1 || i % ClientIdsMaxCount == ClientIdsMaxCount - 1)
                {
                    joinedClientIds[i / ClientIdsMaxCount] = sb.ToString();
                }
            }

            return joinedClientIds;
        }
        #endregion
    }
}
