/*
 * Bit rotation of 64-bit values, plus reading a UInt64 from a byte array.
 */
using System;

namespace LanreNor
{
    public static class IntHelpers
    {
        /// <summary>
        /// Example: RotateLeft(0x8000000000000001, 1) gives 0x3, because the top bit wraps around
        /// to bit 0.
        /// </summary>
        public static UInt64 RotateLeft(UInt64 original, int bits)
        {
            return (original << bits) | (original >> (64 - bits));
        }

        public static UInt64 RotateRight(UInt64 original, int bits)
        {
            return (original >> bits) | (original << (64 - bits));
        }

        public static UInt64 GetUInt64(byte[] bb, int pos)
        {
            // Reads 8 bytes starting at pos in the machine's byte order and throws if fewer than 8
            // bytes remain.
            return BitConverter.ToUInt64(bb, pos);
        }
    }
}
