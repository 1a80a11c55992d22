/*
 * Outgoing mesh TCP connection from a chosen local address to a remote endpoint, used for blocking
 * sends or send-then-wait-for-reply exchanges framed by MeshTcpSocket; failures are logged and
 * reported as false or null instead of thrown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using VALMEBEX.Server.Logger;

namespace VALMEBEX.WebSync.Server
{
    internal class MeshTcpClient : MeshTcpSocket
    {
        private IPAddress Address;
        private IPEndPoint RemoteEndpoint;
        private volatile Boolean Closed = false;

        public MeshTcpClient(IPAddress address, IPEndPoint remoteEndpoint) : base()
        {
            this.Address = address;
            this.RemoteEndpoint = remoteEndpoint;
            this.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Port 0 lets the operating system pick a free local port while fixing which local
            // address the connection leaves from.
            this.Socket.Bind(new IPEndPoint(Address, 0));
            this.Buffer = new Byte[65536];
        }

        public void Connect()
        {
            this.Socket.Connect(this.RemoteEndpoint);
        }

        public void Close()
        {
            // Set before closing so the errors that in-flight sends or receives raise on the
            // closed socket are not logged.
            this.Closed = true;
            if (this.Socket.Connected)
            {
                this.Socket.Shutdown(SocketShutdown.Both);
            }
            this.Socket.Close();
        }

        public Boolean Send(Byte[] payload)
        {
            try
            {
                this.SendProtected(payload);
                return true;
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error(String.Format("Mesh TCP client could not send to {0}.", this.RemoteEndpoint.ToString()), e);
                }

                return false;
            }
        }

        public Byte[] SendReceive(Byte[] payload)
        {
            // Blocks until a whole reply packet arrives; returns null if either the send or the
            // receive failed.
            return this.Send(payload) ? this.Receive() : null;
        }

        private Byte[] Receive()
        {
            try
            {
                return this.ReceiveProtected();
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error(String.Format("Mesh TCP client could not receive response from {0}.", this.RemoteEndpoint.ToString()), e);
                }

                return null;
            }
        }
    }
}
