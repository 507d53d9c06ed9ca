namespace VALMEBEX.IceLink
{
    /// <summary>
    /// CRC-32C (Castagnoli, reflected polynomial 0x82F63B78), the SCTP checksum of RFC 4960.
    /// </summary>
    internal static class CRC32c
    {
        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var crc = i;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
                }
                table[i] = crc;
            }
            return table;
        }

        /// <summary>
        /// Computes the CRC-32C of len bytes from offset; the 32-bit result is returned as a long.
        /// </summary>
        public static long Compute(byte[] bytes, int offset, int len)
        {
            uint crc = 0xFFFFFFFF;
            for (var i = offset; i < offset + len; i++)
            {
                crc = Table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }
    }
}
