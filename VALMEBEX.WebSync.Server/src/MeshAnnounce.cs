/*
 * Packs a server's Guid, IP address and TCP port into one byte array and back. ToBytes
 * concatenates the 16 Guid bytes, the address bytes and the port with no separators; FromBytes
 * takes the Guid from the front, the port from the last two bytes and the address from what lies
 * between.
 */
using System;
using System.Linq;
using System.Net;
using VALMEBEX;

namespace VALMEBEX.WebSync.Server
{
    internal class MeshAnnounce
    {
        public Guid ServerId { get; set; }

        public IPAddress Address { get; set; }

        public Int32 TcpPort { get; set; }

        public MeshAnnounce(Guid serverId, IPAddress address, Int32 tcpPort)
        {
            this.ServerId = serverId;
            this.Address = address;
            this.TcpPort = tcpPort;
        }

        public Byte[] ToBytes()
        {
            return MeshAnnounce.ToBytes(this);
        }

        public static Byte[] ToBytes(MeshAnnounce announce)
        {
            Byte[][] partBytes = { announce.ServerId.ToByteArray(), announce.Address.GetAddressBytes(), BitAssistant.GetShortBytesFromIntegerNetwork(announce.TcpPort) };
            Int32 length = partBytes.Sum(x => x.Length);

            Byte[] bytes = new Byte[length];
            Int32 i = 0;
            foreach (Byte[] part in partBytes)
            {
                Array.Copy(part, 0, bytes, i, part.Length);
                i += part.Length;
            }

            return bytes;
        }

        public static MeshAnnounce FromBytes(Byte[] announceBytes)
        {
            Guid serverId = new Guid(BitAssistant.SubArray(announceBytes, 0, 16));
            // The address width is inferred from the total length, so IPv4 and IPv6 addresses both
            // round-trip: a 22-byte array yields 22 - 18 = 4 address bytes.
            IPAddress address = new IPAddress(BitAssistant.SubArray(announceBytes, 16, announceBytes.Length - 18));
            Int32 tcpPort = BitAssistant.ToIntegerFromShortNetwork(announceBytes, announceBytes.Length - 2);

            return new MeshAnnounce(serverId, address, tcpPort);
        }
    }
}
