namespace VALMEBEX.IceLink
{
    /// <summary>
    /// CRC-32C (Castagnoli, reflected polynomial 0x82F63B78), the SCTP checksum of RFC 4960.
    /// </summary>
    internal static class CRC32c
    {
        private static readonly Crc32 Castagnoli = new Crc32(0x82F63B78);

        /// <summary>
        /// Computes the CRC-32C of len bytes from offset; the 32-bit result is returned as a long.
        /// </summary>
        public static long Compute(byte[] bytes, int offset, int len)
        {
            return Castagnoli.Compute(bytes, offset, len);
        }
    }
}
