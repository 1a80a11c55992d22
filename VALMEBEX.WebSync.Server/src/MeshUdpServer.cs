/*
 * Sends and receives small UDP datagrams on a multicast group, sharing one socket for both. The
 * constructor binds the port and joins the group; StartReceiving runs an asynchronous loop that
 * raises Received with the bytes of each non-empty datagram and then waits for the next. Sends go
 * either to the group on the same port, which every member listening there receives, or to a
 * single endpoint. Errors are logged rather than thrown, and the receive loop keeps restarting
 * until Stop is called.
 */
using System;
using System.Net;
using System.Net.Sockets;
using VALMEBEX;
using VALMEBEX.Server.Logger;

namespace VALMEBEX.WebSync.Server
{
    internal class MeshUdpServerReceiveArgs : EventArgs
    {
        public Byte[] Packet { get; set; }
    }

    internal class MeshUdpServer
    {
        private IPAddress Address;
        private Int32 Port;
        private IPAddress MulticastAddress;
        private Socket Socket;
        private Byte[] Buffer;
        private volatile Boolean Closed = false;

        public event EventHandler<MeshUdpServerReceiveArgs> Received;

        public MeshUdpServer(IPAddress address, Int32 port, IPAddress multicastAddress)
        {
            this.Address = address;
            this.Port = port;
            this.MulticastAddress = multicastAddress;
            this.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // ReuseAddress lets more than one socket on the host bind the same port, so several
            // instances can listen for the same group.
            this.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Bound to any address: on Linux a socket bound to a unicast address receives no multicast datagrams.
            this.Socket.Bind(new IPEndPoint(IPAddress.Any, this.Port));

            //// Use true to enable looping back to this instance
            //// Use false to not loop back to this instance
            this.Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, false);
            // Joins the group on the interface the operating system chooses, since no local
            // interface is given to MulticastOption.
            this.Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(this.MulticastAddress));
            // The 512-byte buffer caps both directions: Send rejects anything longer, and each
            // receive reads into it.
            this.Buffer = new Byte[512];
        }

        public void StartReceiving()
        {
            this.BeginReceive();
        }

        public void Stop()
        {
            // Set before closing so the pending receive that fails on the closed socket is neither
            // logged nor restarted.
            this.Closed = true;
            if (this.Socket.Connected)
            {
                this.Socket.Shutdown(SocketShutdown.Both);
            }
            this.Socket.Close();
        }

        public void SendMulticast(Byte[] packet)
        {
            // Sent to the same port this socket listens on, so peers bound the same way receive
            // it.
            this.Send(packet, new IPEndPoint(this.MulticastAddress, this.Port));
        }

        public void Send(Byte[] packet, IPEndPoint endpoint)
        {
            try
            {
                if (this.Socket == null)
                {
                    throw new Exception("Mesh UDP server is not active.");
                }

                if (packet == null)
                {
                    throw new Exception("Data packet cannot be null.");
                }

                if (packet.Length > this.Buffer.Length)
                {
                    throw new Exception(String.Format("Data packet cannot exceed {0} bytes.", this.Buffer.Length.ToString()));
                }

                // The checks above throw into the catch, so Send never raises to its caller; an
                // invalid packet is only logged, and not even that once Stop has run.
                this.Socket.SendTo(packet, endpoint);
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error(String.Format("Mesh UDP server could not send to {0}.", endpoint.ToString()), e);
                }
            }
        }

        private void BeginReceive()
        {
            try
            {
                IPEndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0); // an IPAddress with 0's is used to 'initialize' the object, and will be overwritten; the port number can be 0
                EndPoint remoteEp = (EndPoint)receiveFrom;
                this.Socket.BeginReceiveFrom(this.Buffer, 0, this.Buffer.Length, SocketFlags.None, ref remoteEp, new AsyncCallback(this.EndReceive), null);
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error("Mesh UDP server could not begin receiving.", e);
                    this.BeginReceive();
                }
            }
        }

        private void EndReceive(IAsyncResult asyncResult)
        {
            try
            {
                IPEndPoint receiveFrom = new IPEndPoint(IPAddress.Any, 0); // an IPAddress with 0's is used to 'initialize' the object, and will be overwritten; the port number can be 0
                EndPoint remoteEp = (EndPoint)receiveFrom;
                // remoteEp now holds the sender's endpoint, but it is not passed on; handlers
                // receive only the datagram bytes.
                Int32 totalBytes = this.Socket.EndReceiveFrom(asyncResult, ref remoteEp);

                // Empty datagrams raise no event but still restart the loop.
                if (totalBytes > 0)
                {
                    EventHandler<MeshUdpServerReceiveArgs> received = this.Received;
                    if (received != null)
                    {
                        received(this, new MeshUdpServerReceiveArgs { Packet = BitAssistant.SubArray(this.Buffer, 0, totalBytes) });
                    }
                }

                this.BeginReceive();
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error("Mesh UDP server could not receive.", e);
                    this.BeginReceive();
                }
            }
        }
    }
}
