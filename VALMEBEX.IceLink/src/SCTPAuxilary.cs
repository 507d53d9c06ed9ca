namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Helpers for 4-byte padding, timestamps, and TSN/SSN arithmetic modulo 2^32 and 2^16.
    /// </summary>
    internal class SCTPAuxilary
    {
        public SCTPAuxilary()
        { }

        /// <summary>
        /// Returns how many zero bytes bring len up to a multiple of 4. For example, len 5 gives 3,
        /// len 8 gives 0, and len 0 gives 0.
        /// </summary>
        internal static int CalculatePaddingBytes(int len)
        {
            return len % 4 == 0 ? 0 : 4 - len % 4;
        }

        /// <summary>
        /// Appends the padding in place. Callers write the length field before calling this, so the
        /// padding is never counted in the chunk length.
        /// </summary>
        internal static void AddPadding(ByteCollection bytes)
        {
            int paddingBytes = CalculatePaddingBytes(bytes.Count);
            bytes.AddRange(new byte[paddingBytes]);
        }

        /// <summary>
        /// Get the current timestamp in milliseconds
        /// </summary>
        /// <returns>The current timestamp in milliseconds</returns>
        public static long GetCurrentTimestampInMilliSeconds()
        {
            // This is the Unix epoch. The DateTime has unspecified kind, but only its Ticks are
            // used, so subtracting them from UtcNow ticks gives milliseconds since the epoch in
            // UTC.
            System.DateTime begin = new System.DateTime(1970, 1, 1, 0, 0, 0);
            return (long)new System.TimeSpan(System.DateTime.UtcNow.Ticks - begin.Ticks).TotalMilliseconds;
        }

        /// <summary>
        /// Wraps after 4294967295, so that value returns 0. Anything larger also returns 0 instead
        /// of growing further.
        /// </summary>
        public static long IncrementTSN(long tsn)
        {
            if (tsn > 4294967294) // 2^32 - 1
            {
                return 0;
            }
            return ++tsn;
        }

        /// <summary>
        /// Wraps 65535 to 0, which matches the 16-bit SSN field written by SCTPDataChunk.
        /// </summary>
        public static int IncrementSSN(int ssn)
        {
            if (ssn > 65534) // 2^16 - 1
            {
                return 0;
            }
            return ++ssn;
        }

        /// <summary>
        /// Only 0 steps back to MaxTSN, so decrementing 1 gives 0. For example, 5 gives 4, 1
        /// gives 0, and 0 gives 4294967295.
        /// </summary>
        public static long DecrementTSN(long tsn)
        {
            if (tsn <= 0)
            {
                return SCTPConstants.MaxTSN;
            }
            return --tsn;
        }

        /// <summary>
        /// Computes the checksum of the packet bytes for SCTP
        /// </summary>
        /// <param name="bytes">The packet in bytes</param>
        /// <param name="offset">The offset to begin computing</param>
        /// <param name="len">The length of the bytes to compute</param>
        /// <returns>The checksum</returns>
        public static long ComputeCRC32cForSCTP(byte[] bytes, int offset, int len)
        {
            // The CRC is byte-reversed before it is returned, so the value goes into the packet in
            // the byte order that SCTP expects.
            long checksum = CRC32c.Compute(bytes, offset, len);
            // reverse to little endian order
            byte[] crc32c_byte_array = BitAssistant.GetIntegerBytesFromLongNetwork(checksum);
            BitAssistant.Reverse(crc32c_byte_array);
            checksum = BitAssistant.ToLongFromIntegerNetwork(crc32c_byte_array, 0);

            return checksum;
        }

        /// <summary>
        /// Returns tsnA - tsnB, treating values near 0 as having wrapped past 2^32 - 1 when tsnB is
        /// in the top fifth of the range and tsnA is in the bottom fifth. For example, (2,
        /// 4294967290) gives 4294967295 - 4294967290 + 1 + 2 = 8. Any negative input returns 0.
        /// </summary>
        public static long SubtractTSN(long tsnA, long tsnB)
        {
            if (tsnA < 0 || tsnB < 0)
            {
                return 0;
            }
            else if (tsnB > 3.435973836E+9 && tsnA < 8.58993459E+8)
            {
                // we wrapped around 0
                return SCTPConstants.MaxTSN - tsnB + 1 + tsnA;
            }
            else
            {
                return tsnA - tsnB;
            }
        }

        /// <summary>
        /// Returns 0 if the two are equal, 1 if tsnA is later, and 2 if tsnB is later, never -1. A
        /// negative TSN always counts as the earlier one. The wrap thresholds are 0.8 and 0.2 of
        /// 2^32, so 5 compared with 4294967290 returns 1.
        /// </summary>
        public static int CompareTSNs(long tsnA, long tsnB)
        {
            if (tsnA == tsnB)
            {
                return 0;
            }
            else  if (tsnA < 0) // TSN of value -1 is invalid
            {
                return 2;
            }
            else if (tsnB < 0) // TSN of value -1 is invalid
            {
                return 1;
            }
            else if (tsnA > 3.435973836E+9 && tsnB < 8.58993459E+8)
            {
                // we wrapped around 0
                return 2;
            }
            else if (tsnB > 3.435973836E+9 && tsnA < 8.58993459E+8)
            {
                // we wrapped around 0
                return 1;
            }
            else if (tsnA > tsnB)
            {
                return 1;
            }
            else
            {
                return 2;
            }
        }
    }
}
