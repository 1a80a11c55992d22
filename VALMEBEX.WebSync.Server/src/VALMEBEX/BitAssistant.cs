using System;

namespace VALMEBEX
{
    /// <summary>
    /// Converts integers to and from network byte order (big-endian).
    /// </summary>
    public static class BitAssistant
    {
        /// <summary>
        /// Gets the four bytes of a value, most significant first.
        /// </summary>
        public static byte[] GetIntegerBytesNetwork(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Gets the low two bytes of a value, most significant first.
        /// </summary>
        public static byte[] GetShortBytesFromIntegerNetwork(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// Reads four bytes at an index, most significant first.
        /// </summary>
        public static int ToIntegerNetwork(byte[] bytes, int index)
        {
            return (bytes[index] << 24) | (bytes[index + 1] << 16) | (bytes[index + 2] << 8) | bytes[index + 3];
        }

        /// <summary>
        /// Reads two bytes at an index, most significant first, as an unsigned value.
        /// </summary>
        public static int ToIntegerFromShortNetwork(byte[] bytes, int index)
        {
            return (bytes[index] << 8) | bytes[index + 1];
        }

        /// <summary>
        /// Copies a slice of an array.
        /// </summary>
        public static byte[] SubArray(byte[] bytes, int index, int length)
        {
            var result = new byte[length];
            Array.Copy(bytes, index, result, 0, length);
            return result;
        }
    }
}
