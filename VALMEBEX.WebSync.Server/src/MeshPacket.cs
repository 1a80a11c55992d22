/*
 * Frames a payload for a TCP stream with a 4-byte length prefix that counts itself, and parses
 * such frames back out of a buffer that may hold only part of a packet or several packets.
 */
using System;
using System.Collections.Generic;
using VALMEBEX;

namespace VALMEBEX.WebSync.Server
{
    internal class MeshPacket
    {
        public Byte[] Payload { get; set; }

        /// <summary>
        /// A 10-byte payload gives Length 14, which is both the prefix value and the total frame
        /// size.
        /// </summary>
        public Int32 Length { get { return Payload.Length + 4; } } // 4 for payload length

        public MeshPacket(Byte[] payload)
        {
            this.Payload = payload;
        }

        public Byte[] ToBytes()
        {
            return MeshPacket.ToBytes(this);
        }

        public static Byte[] ToBytes(MeshPacket packet)
        {
            Byte[] payload = packet.Payload;
            Int32 length = packet.Length;
            Byte[] lengthBytes = BitAssistant.GetIntegerBytesNetwork(length);

            List<Byte> packetBytes = new List<Byte>(length);
            packetBytes.AddRange(lengthBytes);
            packetBytes.AddRange(payload);
            return packetBytes.ToArray();
        }

        public static Boolean TryFromBytes(Byte[] packetBytes, out MeshPacket packet)
        {
            if (packetBytes.Length < 4)
            {
                packet = null;
                return false;
            }

            Int32 length = BitAssistant.ToIntegerNetwork(packetBytes, 0);
            // A prefix below 4 cannot even cover itself, so the bytes are treated as corrupt
            // rather than waited on.
            if (length < 4)
            {
                throw new Exception(String.Format("Packet length {0} is invalid.", length.ToString()));
            }

            // Too few bytes have arrived yet, so callers read more and retry; bytes past this
            // packet are ignored here and are trimmed by callers using packet.Length.
            if (length > packetBytes.Length)
            {
                packet = null;
                return false;
            }

            packet = new MeshPacket(BitAssistant.SubArray(packetBytes, 4, length - 4));
            return true;
        }
    }
}
