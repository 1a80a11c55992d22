/*
 * Accepts inbound mesh TCP connections on a fixed address and port and hands each accepted socket
 * to Accepted subscribers. The socket is bound and listening from construction; StartAccepting
 * starts a loop in which each completed accept raises the event and then begins the next accept.
 * Errors are logged and the loop restarted unless Stop has run.
 */
using System;
using System.Net;
using System.Net.Sockets;
using VALMEBEX;
using VALMEBEX.Server.Logger;

namespace VALMEBEX.WebSync.Server
{
    internal class MeshTcpListenerAcceptArgs : EventArgs
    {
        public Socket Socket { get; set; }
    }

    internal class MeshTcpListener
    {
        private IPAddress Address;
        public Int32 Port { get; private set; }
        private Socket Socket;
        private volatile Boolean Closed = false;

        public event EventHandler<MeshTcpListenerAcceptArgs> Accepted;

        public MeshTcpListener(IPAddress address, Int32 port)
        {
            this.Address = address;
            this.Port = port;

            this.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            this.Socket.Bind(new IPEndPoint(this.Address, this.Port));
            // Asks for a backlog of 1000 pending connections to queue while the loop is between
            // accepts.
            this.Socket.Listen(1000);
        }

        public void StartAccepting()
        {
            this.BeginAccept();
        }

        public void Stop()
        {
            // Set before closing so the callback that fails on the closed socket neither logs nor
            // re-arms, which ends the loop.
            this.Closed = true;
            this.Socket.Close();
        }

        private void BeginAccept()
        {
            try
            {
                this.Socket.BeginAccept(new AsyncCallback(this.EndAccept), null);
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error("Mesh TCP listener could not begin accepting.", e);
                    this.BeginAccept();
                }
            }
        }

        private void EndAccept(IAsyncResult asyncResult)
        {
            try
            {
                Socket acceptedSocket = this.Socket.EndAccept(asyncResult);
                EventHandler<MeshTcpListenerAcceptArgs> accepted = this.Accepted;
                if (accepted != null)
                {
                    // Runs on the accept callback's thread; an exception from a handler lands in
                    // the catch below, is logged, and accepting continues.
                    accepted(this, new MeshTcpListenerAcceptArgs { Socket = acceptedSocket });
                }

                this.BeginAccept();
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error("Mesh TCP listener could not accept.", e);
                    this.BeginAccept();
                }
            }
        }
    }
}
