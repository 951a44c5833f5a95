/*
 * Reads fixed-width integers from a byte array at an offset, in little- or big-endian order, and
 * copies byte ranges out of it. The integer readers copy the bytes into a small buffer and decode
 * it with BinaryPrimitives, so too few bytes after the offset make Array.Copy throw. GetData
 * instead returns an empty array for any invalid range.
 */
using System;
using System.Buffers.Binary;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm
{
    public static class StreamReaderExtenstions
    {
        public static uint ReadUInt32Le(this byte[] data, long offset)
        {
            var bytes = new byte[4];
            Array.Copy(data, offset, bytes, 0, 4);
            return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        }
        
        public static uint ReadUint16Le(this byte[] data, long offset)
        {
            var bytes = new byte[2];
            Array.Copy(data, offset, bytes, 0, 2);
            return BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        }
        
        /// <summary>
        /// The signed 16-bit value is widened to Int32, so bytes FF FF read as -1.
        /// </summary>
        public static Int32 ReadInt16Le(this byte[] data, long offset)
        {
            var bytes = new byte[2];
            Array.Copy(data, offset, bytes, 0, 2);
            return BinaryPrimitives.ReadInt16LittleEndian(bytes);
        }
        
        public static Int32 ReadInt32Be(this byte[] data, long offset)
        {
            var bytes = new byte[4];
            Array.Copy(data, offset, bytes, 0, 4);
            return BinaryPrimitives.ReadInt32BigEndian(bytes);
        }
        
        public static uint ReadUInt32Be(this byte[] data, long offset)
        {
            var bytes = new byte[4];
            Array.Copy(data, offset, bytes, 0, 4);
            return BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        public static byte[] GetData(this byte[] data, long from, long to)
        {
            long length = to - from;
            // The range is half-open, from inclusive and to exclusive: GetData(8, 56) copies 48
            // bytes from a 100-byte array but returns an empty array for a 40-byte one.
            if (length <= 0 || from < 0 || from + length > data.Length)
            {
                return Array.Empty<byte>();
            }

            var bytes = new byte[length];
            Array.Copy(data, from, bytes, 0, length);

            return bytes;
        }
    }
}
