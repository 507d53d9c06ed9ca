namespace VALMEBEX.IceLink
{
    /// <summary>
    /// CRC-32 (reflected, table driven) with a chosen polynomial.
    /// </summary>
    public class Crc32
    {
        /// <summary>
        /// The CRC-32 polynomial of ISO 3309 / ITU-T V.42 (reflected form).
        /// </summary>
        public const uint Crc32Polynomial = 0xEDB88320;

        private readonly uint[] _Table = new uint[256];

        /// <summary>
        /// Creates the table for a reflected polynomial.
        /// </summary>
        public Crc32(uint polynomial)
        {
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? polynomial ^ (c >> 1) : c >> 1;
                }
                _Table[i] = c;
            }
        }

        /// <summary>
        /// The CRC of <paramref name="length" /> bytes from <paramref name="index" />.
        /// </summary>
        public long Compute(byte[] bytes, int index, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = index; i < index + length; i++)
            {
                crc = _Table[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
