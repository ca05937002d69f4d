using System;
using System.IO.Hashing;

namespace DNGPacking.Class
{
    class CRC32
    {
        /// <summary>
        /// Standard CRC-32 (as in zip and PNG) over the first len bytes of data.
        /// </summary>
        public UInt32 GetCRC32(byte[] data, int len)
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, 0, len));
        }
    }
}
