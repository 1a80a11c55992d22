namespace VALMEBEX.WebSync.Server
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using VALMEBEX.Server;
    using Logger = VALMEBEX.Server.Logger;

    /// <summary>
    /// Provides a mesh-based approach to sticky push.
    /// </summary>
    public class MeshProvider : StickyPushProvider
    {
        /// <summary>
        /// Backing field for the server's UDP server.
        /// </summary>
        private MeshUdpServer UdpServer;

        /// <summary>
        /// Backing field for the server's TCP listener.
        /// </summary>
        private MeshTcpListener TcpListener;

        /// <summary>
        /// Backing field for the server's TCP links.
        /// </summary>
        private Dictionary<Guid, MeshTcpLink> TcpLinks = new Dictionary<Guid, MeshTcpLink>();

        /// <summary>
        /// Lock for the server's TCP links collection.
        /// </summary>
        private object TcpLinksLock = new object();

        /// <summary>
        /// Backing field for the server's local address.
        /// </summary>
        private IPAddress LocalAddress;

        /// <summary>
        /// Backing field for the server's multicast address.
        /// </summary>
        private IPAddress MulticastAddress;

        /// <summary>
        /// Backing field for the server's UDP port.
        /// </summary>
        private int UdpPort;

        /// <summary>
        /// Backing field for the server's TCP ports.
        /// </summary>
        private int[] TcpPorts;

        /// <summary>
        /// Backing field for the server's discovery timeout.
        /// </summary>
        private int DiscoveryTimeout;

        /// <summary>
        /// Initializes a new instance of the MeshProvider class.
        /// </summary>
        /// <param name="settings">The server's settings.</param>
        public MeshProvider(NameValueCollection settings)
        {
            if (settings.AllKeys.Contains("localAddress") && IPAddress.TryParse(settings["localAddress"], out LocalAddress))
            {
                Logger.Log.InfoFormat("Mesh provider using local address {0}.", LocalAddress.ToString());
            }
            else
            {
                LocalAddress = GetDefaultIPAddress();

                if (LocalAddress == null)
                {
                    LocalAddress = IPAddress.Parse("127.0.0.1");
                }

                Logger.Log.InfoFormat("Mesh provider using default local address {0}.", LocalAddress.ToString());
            }

            if (settings.AllKeys.Contains("multicastAddress") && IPAddress.TryParse(settings["multicastAddress"], out MulticastAddress))
            {
                Logger.Log.InfoFormat("Mesh provider using multicast address {0}.", MulticastAddress.ToString());
            }
            else
            {
                MulticastAddress = IPAddress.Parse("224.168.0.1");
                Logger.Log.InfoFormat("Mesh provider using default multicast address {0}.", MulticastAddress.ToString());
            }

            if (settings.AllKeys.Contains("udpPort") && int.TryParse(settings["udpPort"], out UdpPort))
            {
                Logger.Log.InfoFormat("Mesh provider using UDP port {0}.", UdpPort.ToString());
            }
            else
            {
                UdpPort = 7077;
                Logger.Log.InfoFormat("Mesh provider using default UDP port {0}.", UdpPort.ToString());
            }

            string tcpPorts;
            if (settings.AllKeys.Contains("tcpPorts"))
            {
                tcpPorts = settings["tcpPorts"];
                Logger.Log.InfoFormat("Mesh provider using TCP ports {0}.", tcpPorts);
            }
            else
            {
                tcpPorts = "7078,7079";
                Logger.Log.InfoFormat("Mesh provider using default TCP ports {0}.", tcpPorts);
            }

            try
            {
                TcpPorts = tcpPorts.Split(',').ToList().ConvertAll(x => int.Parse(x)).ToArray();
            }
            catch (Exception e)
            {
                throw new Exception("Mesh provider could not parse TCP ports.", e);
            }

            if (settings.AllKeys.Contains("discoveryTimeout") && int.TryParse(settings["discoveryTimeout"], out DiscoveryTimeout))
            {
                Logger.Log.InfoFormat("Mesh provider using discovery timeout {0}.", DiscoveryTimeout.ToString());
            }
            else
            {
                DiscoveryTimeout = 1000;
                Logger.Log.InfoFormat("Mesh provider using default discovery timeout {0}.", DiscoveryTimeout.ToString());
            }

            bool tcpListenerCreated = false;

            foreach (int port in TcpPorts)
            {
                try
                {
                    TcpListener = new MeshTcpListener(LocalAddress, port);
                    tcpListenerCreated = true;
                }
                catch (Exception) { continue; }

                break;
            }

            if (tcpListenerCreated)
            {
                Logger.Log.InfoFormat("Mesh provider bound to TCP port {0}.", TcpListener.Port.ToString());
            }
            else
            {
                throw new Exception(string.Format("Mesh provider could not bind to TCP port {0}.", string.Join(" or ", TcpPorts.ToList().ConvertAll(x => x.ToString()).ToArray())));
            }

            try
            {
                UdpServer = new MeshUdpServer(LocalAddress, UdpPort, MulticastAddress);
                Logger.Log.InfoFormat("Mesh provider bound to UDP port {0}.", UdpPort.ToString());
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Mesh provider could not bind to UDP port {0}.", UdpPort.ToString()), e);
            }
        }

        /// <summary>
        /// Creates an announce containing local server information.
        /// </summary>
        /// <returns>A mesh announce.</returns>
        private MeshAnnounce CreateAnnounce()
        {
            return new MeshAnnounce(ServerId, LocalAddress, TcpListener.Port);
        }

        /// <summary>
        /// Processes an announce and establishes comms links as required.
        /// </summary>
        /// <param name="announce">The announce to process.</param>
        /// <param name="server">Optionally, the connection that made the announce.</param>
        private void ProcessAnnounce(MeshAnnounce announce, MeshTcpServer server)
        {
            MeshTcpLink link;

            lock (TcpLinksLock)
            {
                if (!TcpLinks.TryGetValue(announce.ServerId, out link))
                {
                    TcpLinks[announce.ServerId] = link = new MeshTcpLink();
                }

                if (link.Client == null)
                {
                    link.Client = new MeshTcpClient(LocalAddress, new IPEndPoint(announce.Address, announce.TcpPort));
                    link.Client.Connect();
                    link.Client.Send(MeshAnnounce.ToBytes(CreateAnnounce()));
                }

                if (server != null)
                {
                    link.Server = server;
                    link.Server.StartReceiving();
                }
            }
        }

        /// <summary>
        /// Sends a mesh indication to all known mesh servers.
        /// </summary>
        /// <param name="indication">The indication to send.</param>
        private void SendMeshIndication(MeshMessage indication)
        {
            string indicationString = indication.ToJson();
            byte[] indicationBytes = Encoding.UTF8.GetBytes(indicationString);

            Dictionary<Guid, MeshTcpLink> links;

            lock (TcpLinksLock)
            {
                links = new Dictionary<Guid, MeshTcpLink>(TcpLinks);
            }

            ParallelForEach(links.Values, (link, i) =>
            {
                link.Client.Send(indicationBytes);
            });
        }

        /// <summary>
        /// Sends a mesh request to all known mesh servers.
        /// </summary>
        /// <param name="request">The request to send.</param>
        /// <returns>Any responses from the mesh servers.</returns>
        private MeshMessage[] SendMeshRequest(MeshMessage request)
        {
            string requestString = request.ToJson();
            byte[] requestBytes = Encoding.UTF8.GetBytes(requestString);

            Dictionary<Guid, MeshTcpLink> links;

            lock (TcpLinksLock)
            {
                links = new Dictionary<Guid, MeshTcpLink>(TcpLinks);
            }

            MeshMessage[] responses = new MeshMessage[links.Count];

            ParallelForEach(links.Values, (link, i) =>
            {
                byte[] responseBytes = link.Client.SendReceive(requestBytes);
                string responseString = Encoding.UTF8.GetString(responseBytes);
                responses[i] = MeshMessage.FromJson(responseString);
            });

            return responses;
        }

        /// <summary>
        /// Runs an action against each item in a list, processing them in parallel wherever possible.
        /// </summary>
        /// <typeparam name="T">The list type.</typeparam>
        /// <param name="list">The list to process.</param>
        /// <param name="action">The action to process on each item.</param>
        private static void ParallelForEach<T>(IEnumerable<T> list, Action<T, int> action)
        {
            int count = list.Count();

            if (count == 0)
            {
                return;
            }

            if (count == 1)
            {
                action(list.First(), 0);
                return;
            }

            const int MaximumParallel = 64;

            for (int i = 0; i * MaximumParallel < count; i++)
            {
                IEnumerable<T> segment = list.Skip(i * MaximumParallel).Take(MaximumParallel);
                ManualResetEvent[] resetEvents = new ManualResetEvent[segment.Count()];
                Exception error = null;

                int j = 0;
                foreach (T item in segment)
                {
                    resetEvents[j] = new ManualResetEvent(false);

                    ThreadPool.QueueUserWorkItem(data =>
                    {
                        object[] args = (object[])data;
                        int itemIndex = (int)args[0];
                        T itemValue = (T)args[1];

                        try
                        {
                            action(itemValue, (int)args[2]);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        finally
                        {
                            resetEvents[itemIndex].Set();
                        }
                    }, new object[] { j, item, i * MaximumParallel + j });

                    j++;
                }

                WaitHandle.WaitAll(resetEvents);
                foreach (ManualResetEvent resetEvent in resetEvents)
                {
                    resetEvent.Close();
                }

                if (error != null)
                {
                    throw new Exception("Mesh provider could not process a mesh server.", error);
                }
            }
        }

        /// <summary>
        /// Checks an array of mesh responses for any reported errors.
        /// </summary>
        /// <param name="responses">The response set to check.</param>
        /// <param name="errors">The identified errors.</param>
        /// <returns>True if errors were found; otherwise false.</returns>
        private bool CheckErrors(MeshMessage[] responses, out string[] errors)
        {
            List<MeshMessage> errorResponses = responses.Where(x => !x.Successful).ToList();
            errors = errorResponses.ConvertAll(x => x.Error).ToArray();
            return errors.Length > 0;
        }

        /// <summary>
        /// Formats errors into a string.
        /// </summary>
        /// <remarks>For use with exception reporting.</remarks>
        /// <param name="errors">The errors to format.</param>
        /// <returns>A comma-separated list of errors.</returns>
        private string FormatErrors(string[] errors)
        {
            return string.Format("\"{0}\"", string.Join("\", \"", errors));
        }

        /// <summary>
        /// Gets the non-loopback IP address of a server.
        /// </summary>
        /// <returns>The server's non-loopback IP address; otherwise null.</returns>
        private IPAddress GetDefaultIPAddress()
        {
            // iterate over all network interfaces and select the first non-loopback one.
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (!networkInterface.IsReceiveOnly && networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    IPInterfaceProperties networkInterfaceProperties = networkInterface.GetIPProperties();

                    if (networkInterfaceProperties != null)
                    {
                        foreach (UnicastIPAddressInformation unicastAddress in networkInterfaceProperties.UnicastAddresses)
                        {
                            if ((unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork) && (unicastAddress.Address.ToString() != "127.0.0.1"))
                            {
                                return unicastAddress.Address;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Whether the provider persists clients.
        /// </summary>
        /// <returns>True or false.</returns>
        public override bool PersistsClients()
        {
            return false;
        }

        /// <summary>
        /// Starts the mesh provider up.
        /// </summary>
        public override void Startup()
        {
            TcpListener.Accepted += ProcessTcpListenerAccept;
            TcpListener.StartAccepting();

            UdpServer.Received += ProcessUdpServerReceive;
            UdpServer.StartReceiving();

        }

        /// <summary>
        /// Shuts the mesh provider down.
        /// </summary>
        public override void Shutdown()
        {
            UdpServer.Stop();
            UdpServer.Received -= ProcessUdpServerReceive;

            TcpListener.Stop();
            TcpListener.Accepted -= ProcessTcpListenerAccept;

            Dictionary<Guid, MeshTcpLink> links = TcpLinks;

            lock (TcpLinksLock)
            {
                TcpLinks = new Dictionary<Guid, MeshTcpLink>();
            }

            foreach (MeshTcpLink link in links.Values)
            {
                link.Client.Close();
                if (link.Server != null)
                {
                    link.Server.Close();
                    link.Server.Received -= ProcessTcpServerReceive;
                    link.Server.ReceiveFailed -= ProcessTcpServerReceiveFailed;
                }
            }
        }

        /// <summary>
        /// Registers the local server with the mesh.
        /// </summary>
        /// <param name="serverId">A GUID identifying the server.</param>
        /// <param name="serverName">The friendly name of the server.</param>
        public override void Register(Guid serverId, string serverName)
        {
            BroadcastAnnounce();
            Thread.Sleep(Math.Max(0, DiscoveryTimeout));
        }

        /// <summary>
        /// Sends a heartbeat for the local server.
        /// </summary>
        /// <param name="serverId">A GUID identifying the server.</param>
        /// <param name="serverName">The friendly name of the server.</param>
        public override void Heartbeat(Guid serverId, string serverName)
        {
            BroadcastAnnounce();
        }

        /// <summary>
        /// Stores information about a connection.
        /// </summary>
        /// <param name="clientId">The clientID of the connected client.</param>
        /// <param name="sessionId">A GUID uniquely identifying the client's session.</param>
        /// <param name="domainKey">A GUID identifying the domain.</param>
        /// <param name="serverId">A GUID identifying the server hosting the session.</param>
        public override void StoreClient(Guid clientId, Guid sessionId, Guid domainKey, Guid serverId)
        {
        }

        /// <summary>
        /// Stores information about a disconnected client.
        /// </summary>
        /// <param name="clientId">The clientID of the connected client.</param>
        /// <param name="sessionId">A GUID uniquely identifying the session of the client.</param>
        /// <param name="domainKey">The domain key.</param>
        public override void StoreDisconnectedClient(Guid clientId, Guid sessionId, Guid domainKey)
        {
        }

        /// <summary>
        /// Converts up to a specified number idle disconnected clients to active reconnected clients.
        /// </summary>
        /// <param name="clients">The idle disconnected clients to convert.</param>
        /// <param name="allowedServerInactivity">The allowed inactivity of the server in seconds.</param>
        /// <returns>The repaired clients.</returns>
        public override ClientReference[] StoreIdleDisconnectedClients(ClientReference[] clients, int allowedServerInactivity)
        {
            return new ClientReference[0];
        }

        /// <summary>
        /// Stores bound records.
        /// </summary>
        /// <param name="clientId">The clientId of the client.</param>
        /// <param name="sessionId">The sessionId of the client.</param>
        /// <param name="domainKey">The domainKey of the client.</param>
        /// <param name="records">The records to store.</param>
        public override void StoreBoundRecords(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
        {
        }

        /// <summary>
        /// Stores unbound records.
        /// </summary>
        /// <param name="clientId">The clientId of the client.</param>
        /// <param name="sessionId">The sessionId of the client.</param>
        /// <param name="domainKey">The domainKey of the client.</param>
        /// <param name="records">The records to store.</param>
        public override void StoreUnboundRecords(Guid clientId, Guid sessionId, Guid domainKey, Record[] records)
        {
        }

        /// <summary>
        /// Stores subscribed channels.
        /// </summary>
        /// <param name="clientId">The clientId of the client.</param>
        /// <param name="sessionId">The sessionId of the client.</param>
        /// <param name="domainKey">The domainKey of the client.</param>
        /// <param name="channels">The channels to store.</param>
        public override void StoreSubscribedChannels(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag)
        {
        }

        /// <summary>
        /// Stores unsubscribed channels.
        /// </summary>
        /// <param name="clientId">The clientId of the client.</param>
        /// <param name="sessionId">The sessionId of the client.</param>
        /// <param name="domainKey">The domainKey of the client.</param>
        /// <param name="channels">The channels to store.</param>
        public override void StoreUnsubscribedChannels(Guid clientId, Guid sessionId, Guid domainKey, string[] channels, string tag)
        {
        }

        /// <summary>
        /// Publishes a published message.
        /// </summary>
        /// <param name="message">The message to deliver.</param>
        /// <param name="domainKey">The domainKey of the client sending the message.</param>
        /// <returns>True if the message was delivered to subscribed clients.</returns>
        public override bool PublishMessage(Message message, Guid domainKey)
        {
            SendMeshIndication(new MeshMessage(MeshMessageType.Publish) { Message = message, DomainKey = domainKey });

            return DistributeMessage(message, domainKey);
        }

        /// <summary>
        /// Publishes a notification message.
        /// </summary>
        /// <param name="message">The message to deliver.</param>
        /// <param name="domainKey">The domainKey of the client sending the message.</param>
        /// <returns>True if the message was delivered to bound clients.</returns>
        public override bool NotifyMessage(Message message, Guid domainKey)
        {
            SendMeshIndication(new MeshMessage(MeshMessageType.Notify) { Message = message, DomainKey = domainKey });

            // The target may be a client of another node, which the indication above has reached.
            return DistributeMessage(message, domainKey) || GetGlobalClient(message.NotifyClientId.Value, domainKey) != null;
        }

        /// <summary>
        /// Gets information about a client and its current subscriptions and bindings. Client must be in the current domain.
        /// </summary>
        /// <param name="clientId">A GUID uniquely identifying the client.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>The specified instance of the client, or null if it was not available.</returns>
        public override ClientReference GetGlobalClient(Guid clientId, Guid domainKey)
        {
            ClientReference client = Cache.GetClient(clientId, domainKey);

            if (client != null)
            {
                return client;
            }

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetClient) { ClientId = clientId, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get client. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                if (response.Client != null)
                {
                    return response.Client;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the count of the clients in the current domain.
        /// </summary>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>The count.</returns>
        public override int GetGlobalClientCount(Guid domainKey)
        {
            int clientCount = Cache.GetClientCount(domainKey);

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetClientCount) { DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get client count. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                clientCount += response.ClientCount;
            }

            return clientCount;
        }

        /// <summary>
        /// Gets the count of the clients subscribed to the specified channel.
        /// </summary>
        /// <param name="channel">The channel to check.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>The count.</returns>
        public override int GetGlobalSubscribedClientCount(string channel, Guid domainKey)
        {
            int clientCount = Cache.GetSubscribedClientCount(channel, domainKey);

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetSubscribedClientCount) { Channel = channel, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get subscribed client count. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                clientCount += response.ClientCount;
            }

            return clientCount;
        }

        /// <summary>
        /// Gets the count of the clients bound to the specified record.
        /// </summary>
        /// <param name="record">The record to check.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>The count.</returns>
        public override int GetGlobalBoundClientCount(Record record, Guid domainKey)
        {
            int clientCount = Cache.GetBoundClientCount(record, domainKey);

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetBoundClientCount) { Record = record, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get bound client count. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                clientCount += response.ClientCount;
            }

            return clientCount;
        }

        /// <summary>
        /// Gets the IDs of the clients in the current domain.
        /// </summary>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>An array containing the IDs.</returns>
        public override Guid[] GetGlobalClientIds(Guid domainKey)
        {
            List<Guid> result = new List<Guid>(Cache.GetClientIds(domainKey));

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetClientIds) { DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get client IDs. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                result.AddRange(response.ClientIds);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the clients in the current domain.
        /// </summary>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>An array containing the clients.</returns>
        public override ClientReference[] GetGlobalClients(Guid domainKey)
        {
            List<ClientReference> result = new List<ClientReference>(Cache.GetClients(domainKey));

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetClients) { DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get clients. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                result.AddRange(response.Clients);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the IDs of the clients subscribed to the specified channel.
        /// </summary>
        /// <param name="channel">The channel to check.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>An array containing the IDs.</returns>
        public override Guid[] GetGlobalSubscribedClientIds(string channel, Guid domainKey)
        {
            List<Guid> result = new List<Guid>(Cache.GetSubscribedClientIds(channel, domainKey));

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetSubscribedClientIds) { Channel = channel, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get subscribed client IDs. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                result.AddRange(response.ClientIds);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the clients subscribed to the specified channel.
        /// </summary>
        /// <param name="channel">The channel to check.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>An array containing the clients.</returns>
        public override ClientReference[] GetGlobalSubscribedClients(string channel, Guid domainKey)
        {
            List<ClientReference> result = new List<ClientReference>(Cache.GetSubscribedClients(channel, domainKey));

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetSubscribedClients) { Channel = channel, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get subscribed clients. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                result.AddRange(response.Clients);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the IDs of the clients bound to the specified record.
        /// </summary>
        /// <param name="record">The record to check.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>An array containing the IDs.</returns>
        public override Guid[] GetGlobalBoundClientIds(Record record, Guid domainKey)
        {
            List<Guid> result = new List<Guid>(Cache.GetBoundClientIds(record, domainKey));

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetBoundClientIds) { Record = record, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get bound client IDs. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                result.AddRange(response.ClientIds);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the clients bound to the specified record.
        /// </summary>
        /// <param name="record">The record to check.</param>
        /// <param name="domainKey">A GUID uniquely identifying the domain.</param>
        /// <returns>An array containing the clients.</returns>
        public override ClientReference[] GetGlobalBoundClients(Record record, Guid domainKey)
        {
            List<ClientReference> result = new List<ClientReference>(Cache.GetBoundClients(record, domainKey));

            MeshMessage[] responses = SendMeshRequest(new MeshMessage(MeshMessageType.GetBoundClients) { Record = record, DomainKey = domainKey });
            string[] errors;

            if (CheckErrors(responses, out errors))
            {
                throw new Exception(string.Format("Could not get bound clients. Mesh servers reported errors. ({0})", FormatErrors(errors)));
            }

            foreach (MeshMessage response in responses)
            {
                result.AddRange(response.Clients);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets the subscriptions for the specified client.
        /// </summary>
        /// <param name="clientId">The client ID to retrieve the subscriptions for.</param>
        /// <param name="domainKey">The domain key of the client.</param>
        /// <returns>The subscriptions.</returns>
        public override Subscriptions GetSubscriptions(Guid clientId, Guid domainKey)
        {
            return Cache.GetSubscriptions(clientId, domainKey);
        }

        /// <summary>
        /// Gets the bindings for the specified client.
        /// </summary>
        /// <param name="clientId">The client ID to retrieve the bindings for.</param>
        /// <param name="domainKey">The domain key of the client.</param>
        /// <returns>The bindings.</returns>
        public override Bindings GetBindings(Guid clientId, Guid domainKey)
        {
            return Cache.GetBindings(clientId, domainKey);
        }

        /// <summary>
        /// Processes a client accepted on the server's TCP port.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void ProcessTcpListenerAccept(object sender, MeshTcpListenerAcceptArgs e)
        {
            MeshTcpServer server = new MeshTcpServer(e.Socket);
            server.Received += ProcessTcpServerReceive;
            server.ReceiveFailed += ProcessTcpServerReceiveFailed;

            byte[] announceBytes = server.Receive();
            MeshAnnounce announce = MeshAnnounce.FromBytes(announceBytes);
            server.Announce = announce;

            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.InfoFormat("Mesh provider accepted TCP endpoint {0}:{1}.", announce.Address.ToString(), announce.TcpPort.ToString());
            }

            ProcessAnnounce(announce, server);
        }

        /// <summary>
        /// Processes an incoming UDP packet.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void ProcessUdpServerReceive(object sender, MeshUdpServerReceiveArgs e)
        {
            MeshAnnounce announce = MeshAnnounce.FromBytes(e.Packet);
            Logger.Log.InfoFormat("Mesh provider received broadcast for TCP endpoint {0}:{1}.", announce.Address.ToString(), announce.TcpPort.ToString());

            ProcessAnnounce(announce, null);
        }

        /// <summary>
        /// Broadcasts the local server's information.
        /// </summary>
        private void BroadcastAnnounce()
        {
            MeshAnnounce announce = CreateAnnounce();
            Logger.Log.InfoFormat("Mesh provider sending broadcast for TCP endpoint {0}:{1}.", announce.Address.ToString(), announce.TcpPort.ToString());
            UdpServer.SendMulticast(MeshAnnounce.ToBytes(announce));
        }

        /// <summary>
        /// Processes a failed TCP receive.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void ProcessTcpServerReceiveFailed(object sender, MeshTcpServerReceiveFailedArgs e)
        {
            MeshTcpServer server = (MeshTcpServer)sender;

            lock (TcpLinksLock)
            {
                MeshTcpLink link;
                if (TcpLinks.TryGetValue(server.Announce.ServerId, out link))
                {
                    TcpLinks.Remove(server.Announce.ServerId);
                    link.Client.Close();
                }
            }

            server.Close();
            server.Received -= ProcessTcpServerReceive;
            server.ReceiveFailed -= ProcessTcpServerReceiveFailed;

            if (Logger.Log.IsInfoEnabled)
            {
                Logger.Log.InfoFormat("Mesh provider dropped TCP endpoint {0}:{1}.", server.Announce.Address.ToString(), server.Announce.TcpPort.ToString());
            }
        }

        /// <summary>
        /// Processes an incoming request.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void ProcessTcpServerReceive(object sender, MeshTcpServerReceiveArgs e)
        {
            MeshTcpServer server = (MeshTcpServer)sender;

            try
            {
                // parse incoming request
                byte[] requestBytes = e.Payload;
                string requestString = Encoding.UTF8.GetString(requestBytes);
                MeshMessage request = MeshMessage.FromJson(requestString);

                if (request == null)
                {
                    throw new Exception(string.Format("Could not parse request JSON: {0}", requestString));
                }

                // process indications
                if (request.IsIndication)
                {
                    try
                    {
                        ProcessIndication(request);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("Mesh provider could not process indication.", ex);
                    }

                    return;
                }

                // process requests
                MeshMessage response;

                try
                {
                    response = ProcessRequest(request);
                    response.Successful = true;
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Mesh provider could not process request.", ex);
                    response = new MeshMessage(request.Type) { Error = ex.Message };
                }

                // send outgoing response
                try
                {
                    string responseString = MeshMessage.ToJson(response);
                    byte[] responseBytes = Encoding.UTF8.GetBytes(responseString);
                    server.Send(responseBytes);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error("Mesh provider could not process outgoing response.", ex);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Mesh provider could not process incoming request.", ex);
            }
        }

        /// <summary>
        /// Processes a mesh indication.
        /// </summary>
        /// <param name="indication">The indication to process.</param>
        private void ProcessIndication(MeshMessage indication)
        {
            switch (indication.Type)
            {
                case MeshMessageType.Publish:
                case MeshMessageType.Notify:
                    DistributeMessage(indication.Message, indication.DomainKey);
                    break;
                default:
                    throw new Exception(string.Format("Unexpected indication type: {0}", indication.Type));
            }
        }

        /// <summary>
        /// Processes a mesh request.
        /// </summary>
        /// <param name="request">The request to process.</param>
        private MeshMessage ProcessRequest(MeshMessage request)
        {
            switch (request.Type)
            {
                case MeshMessageType.GetClient:
                    return new MeshMessage(request.Type) { Client = Cache.GetClient(request.ClientId, request.DomainKey) };
                case MeshMessageType.GetClientCount:
                    return new MeshMessage(request.Type) { ClientCount = Cache.GetClientCount(request.DomainKey) };
                case MeshMessageType.GetSubscribedClientCount:
                    return new MeshMessage(request.Type) { ClientCount = Cache.GetSubscribedClientCount(request.Channel, request.DomainKey) };
                case MeshMessageType.GetBoundClientCount:
                    return new MeshMessage(request.Type) { ClientCount = Cache.GetBoundClientCount(request.Record, request.DomainKey) };
                case MeshMessageType.GetClientIds:
                    return new MeshMessage(request.Type) { ClientIds = Cache.GetClientIds(request.DomainKey) };
                case MeshMessageType.GetClients:
                    return new MeshMessage(request.Type) { Clients = Cache.GetClients(request.DomainKey) };
                case MeshMessageType.GetSubscribedClientIds:
                    return new MeshMessage(request.Type) { ClientIds = Cache.GetSubscribedClientIds(request.Channel, request.DomainKey) };
                case MeshMessageType.GetSubscribedClients:
                    return new MeshMessage(request.Type) { Clients = Cache.GetSubscribedClients(request.Channel, request.DomainKey) };
                case MeshMessageType.GetBoundClientIds:
                    return new MeshMessage(request.Type) { ClientIds = Cache.GetBoundClientIds(request.Record, request.DomainKey) };
                case MeshMessageType.GetBoundClients:
                    return new MeshMessage(request.Type) { Clients = Cache.GetBoundClients(request.Record, request.DomainKey) };
                default:
                    throw new Exception(string.Format("Unexpected request type: {0}", request.Type));
            }
        }
    }
}
