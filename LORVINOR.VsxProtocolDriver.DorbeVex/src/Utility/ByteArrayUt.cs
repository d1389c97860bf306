using System;
using System.Numerics;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Utility
{
    /// <summary>
    /// Bit field helpers on parameter bytes. A byte array is read as one little-endian unsigned
    /// number: bit 0 is the lowest bit of byte 0. A bit count of 0 means "all bits".
    /// </summary>
    public static class ByteArrayUt
    {
        /// <summary>
        /// The lowest <paramref name="bits"/> bits, in (bits + 7) / 8 bytes. Null stays null.
        /// </summary>
        public static byte[] GetLSBs(this byte[] data, uint bits)
        {
            if (data == null || bits == 0)
            {
                return data;
            }
            BigInteger mask = (BigInteger.One << (int)bits) - 1;
            return ToBytes(FromBytes(data) & mask, (bits + 7) / 8);
        }

        /// <summary>
        /// The number shifted left by <paramref name="shift"/> bits, in <paramref name="size"/>
        /// bytes; higher bits are cut off. Size 0 keeps every bit.
        /// </summary>
        public static byte[] LeftShiftByteArray(this byte[] data, uint shift, uint size)
        {
            if (data == null)
            {
                return null;
            }
            if (size == 0)
            {
                size = (uint)data.Length + (shift + 7) / 8;
            }
            return ToBytes(FromBytes(data) << (int)shift, size);
        }

        /// <summary>
        /// The number shifted right by <paramref name="shift"/> bits, same length. Null stays null.
        /// </summary>
        public static byte[] RightShiftByteArray(this byte[] data, uint shift)
        {
            if (data == null)
            {
                return null;
            }
            return ToBytes(FromBytes(data) >> (int)shift, (uint)data.Length);
        }

        /// <summary>
        /// A copy with the <paramref name="bits"/> bits from bit <paramref name="shift"/> on set to
        /// zero (bits 0: up to the end).
        /// </summary>
        public static byte[] ClearBits(this byte[] data, uint shift, uint bits)
        {
            if (data == null)
            {
                return null;
            }
            uint total = (uint)data.Length * 8;
            if (bits == 0 || shift + bits > total)
            {
                bits = shift < total ? total - shift : 0;
            }
            BigInteger mask = ((BigInteger.One << (int)bits) - 1) << (int)shift;
            BigInteger all = (BigInteger.One << (int)total) - 1;
            return ToBytes(FromBytes(data) & (all ^ mask), (uint)data.Length);
        }

        /// <summary>
        /// Both arrays ORed byte by byte; the result has the longer length.
        /// </summary>
        public static byte[] MergeByteArrays(this byte[] data, byte[] other)
        {
            if (data == null)
            {
                return other;
            }
            if (other == null)
            {
                return data;
            }
            byte[] result = new byte[Math.Max(data.Length, other.Length)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)((i < data.Length ? data[i] : 0) | (i < other.Length ? other[i] : 0));
            }
            return result;
        }

        private static BigInteger FromBytes(byte[] data)
        {
            return new BigInteger(data, isUnsigned: true, isBigEndian: false);
        }

        private static byte[] ToBytes(BigInteger value, uint size)
        {
            byte[] result = new byte[size];
            byte[] raw = value.ToByteArray(isUnsigned: true, isBigEndian: false);
            Array.Copy(raw, result, Math.Min(raw.Length, result.Length));
            return result;
        }
    }
}
