/*
 * Shared base for the mesh TCP client and server: sends payloads as length-prefixed packets and
 * reads them back from the byte stream, carrying surplus bytes between reads in Stream.
 */
using System;
using VALMEBEX;
using System.Net.Sockets;

namespace VALMEBEX.WebSync.Server
{
    internal abstract class MeshTcpSocket
    {
        protected Socket Socket;
        protected Byte[] Buffer;
        // Bytes read past the last whole packet, kept for the next read.
        protected Byte[] Stream = new Byte[0];

        protected MeshTcpSocket()
        {
            this.Buffer = new Byte[1024 * 64];
        }

        protected void SendProtected(Byte[] payload)
        {
            if (payload == null)
            {
                throw new Exception("Payload cannot be null.");
            }

            Byte[] packet = new MeshPacket(payload).ToBytes();
            this.Socket.Send(packet);
        }

        protected Byte[] ReceiveProtected()
        {
            Byte[] stream = this.Stream;

            Int32 bytesRead;
            Int32 streamLength;
            MeshPacket packet;
            // Blocks, reading up to 64 KiB at a time, until the accumulated bytes hold a whole
            // packet; a single call returns one packet even when more have arrived.
            while (!MeshPacket.TryFromBytes(stream, out packet))
            {
                bytesRead = this.Socket.Receive(this.Buffer);
                if (bytesRead == 0)
                {
                    throw new Exception("Connection was closed before a whole packet arrived.");
                }

                streamLength = stream.Length;
                Array.Resize<Byte>(ref stream, stream.Length + bytesRead);
                Array.Copy(this.Buffer, 0, stream, streamLength, bytesRead);
            }

            // Stream is only updated on success, so on an exception it keeps its earlier contents.
            this.Stream = BitAssistant.SubArray(stream, packet.Length, stream.Length - packet.Length);
            return packet.Payload;
        }
    }
}
