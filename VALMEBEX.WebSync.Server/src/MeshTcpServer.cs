/*
 * Wraps one accepted mesh TCP socket. StartReceiving runs an asynchronous loop that appends each
 * read to Stream, cuts out every whole length-prefixed packet and raises Received with its
 * payload, keeping any partial tail for the next read. A closed connection or any error raises
 * ReceiveFailed once and ends the loop, unless Close has already run. Send and the blocking
 * Receive use the same framing and leftover buffer through MeshTcpSocket.
 */
using System;
using System.Net.Sockets;
using VALMEBEX.Server.Logger;

namespace VALMEBEX.WebSync.Server
{
    internal class MeshTcpServerReceiveArgs : EventArgs
    {
        public Byte[] Payload { get; set; }
    }

    internal class MeshTcpServerReceiveFailedArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    internal class MeshTcpServer : MeshTcpSocket
    {
        private volatile Boolean Closed = false;

        public MeshAnnounce Announce { get; set; }

        public event EventHandler<MeshTcpServerReceiveArgs> Received;
        public event EventHandler<MeshTcpServerReceiveFailedArgs> ReceiveFailed;

        public MeshTcpServer(Socket socket) : base()
        {
            this.Socket = socket;
        }

        public void StartReceiving()
        {
            this.BeginReceive();
        }

        public void Close()
        {
            // Set first so the receive callback that fails once the socket closes does not raise
            // ReceiveFailed.
            this.Closed = true;
            if (this.Socket.Connected)
            {
                this.Socket.Shutdown(SocketShutdown.Both);
            }
            this.Socket.Close();
        }

        public void Send(Byte[] payload)
        {
            try
            {
                this.SendProtected(payload);
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error(String.Format("Mesh TCP server could not send to {0}.", this.Socket.RemoteEndPoint.ToString()), e);
                }
            }
        }

        public Byte[] Receive()
        {
            try
            {
                return this.ReceiveProtected();
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error(String.Format("Mesh TCP server could not receive response from {0}.", this.Socket.RemoteEndPoint.ToString()), e);
                }

                return null;
            }
        }

        private void BeginReceive()
        {
            try
            {
                this.Socket.BeginReceive(this.Buffer, 0, this.Buffer.Length, SocketFlags.None, new AsyncCallback(this.EndReceive), null);
            }
            catch (Exception e)
            {
                if (!this.Closed)
                {
                    Log.Error("Mesh TCP server could not begin receiving.", e);
                    this.BeginReceive();
                }
            }
        }

        private void EndReceive(IAsyncResult asyncResult)
        {
            try
            {
                Int32 totalBytes = this.Socket.EndReceive(asyncResult);
                if (totalBytes > 0)
                {
                    // Example: 3 leftover bytes plus a 20-byte read give a 23-byte Stream; a
                    // packet whose prefix says 14 is cut out and 9 bytes remain, and if their
                    // prefix says 12, TryFromBytes returns false and they wait for the next read.
                    Int32 streamLength = this.Stream.Length;
                    Array.Resize<Byte>(ref this.Stream, this.Stream.Length + totalBytes);
                    Array.Copy(this.Buffer, 0, this.Stream, streamLength, totalBytes);

                    MeshPacket packet;
                    while (MeshPacket.TryFromBytes(this.Stream, out packet))
                    {
                        // The packet is removed from Stream before the handler runs, so a handler
                        // that throws does not cause the same packet to be delivered again.
                        Byte[] newStream = new Byte[this.Stream.Length - packet.Length];
                        Array.Copy(this.Stream, packet.Length, newStream, 0, newStream.Length);
                        this.Stream = newStream;

                        EventHandler<MeshTcpServerReceiveArgs> received = this.Received;
                        if (received != null)
                        {
                            received(this, new MeshTcpServerReceiveArgs { Payload = packet.Payload });
                        }
                    }
                }
                else
                {
                    // A read of zero bytes means the peer shut down the connection; throwing
                    // routes it to ReceiveFailed like any other error.
                    throw new Exception("Connection was closed by the remote server.");
                }

                this.BeginReceive();
            }
            catch (Exception e)
            {
                // Unlike the listener and UDP loops, no new receive is started here, so receiving
                // stops after the first failure.
                if (!this.Closed)
                {
                    EventHandler<MeshTcpServerReceiveFailedArgs> receiveFailed = this.ReceiveFailed;
                    if (receiveFailed != null)
                    {
                        receiveFailed(this, new MeshTcpServerReceiveFailedArgs { Exception = e });
                    }
                }
            }
        }
    }
}
