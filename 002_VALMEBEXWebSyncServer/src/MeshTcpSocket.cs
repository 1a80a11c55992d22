using System;
using VALMEBEX;
using System.Net.Sockets;

namespace VALMEBEX.WebSync.Server
{
    internal abstract class MeshTcpSocket
    {
        protected Socket Socket;
        protected Byte[] Buffer;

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
            Byte[] stream = new Byte[0];

            Int32 bytesRead;
            Int32 streamLength;
            MeshPacket packet;
            do
            {
                bytesRead = this.Socket.Receive(this.Buffer);

                streamLength = stream.Length;
                Array.Resize<Byte>(ref stream, stream.Length + bytesRead);
                Array.Copy(this.Buffer, 0, stream, streamLength, bytesRead);
            }
            while (!MeshPacket.TryFromBytes(stream, out packet));

            return packet.Payload;
        }
    }
}
