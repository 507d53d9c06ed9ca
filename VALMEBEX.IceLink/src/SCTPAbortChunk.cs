/*
 * Builds and reads the ABORT control chunk. The chunk is a 4-byte header whose flags byte carries
 * the reflected-verification-tag bit, followed by zero or more error causes. Serialization appends
 * each cause's own bytes and then inserts the network-order length at offset 2. Parsing walks the
 * causes through SCTPErrorCause.ParseBytes until the declared length is covered. It reports the
 * bytes consumed through offsetPlus, so a caller can step to the next chunk.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPAbortChunk : SCTPControlChunk
    {
        public SCTPAbortChunk(bool verificationTagReflected, SCTPErrorCause[] errorCauses)
        {
            CanBundleWithDataAndSACKChunks = false;
            chunkType = SCTPChunkType.Abort;
            VerificationTagReflected = verificationTagReflected;
            ErrorCauses = errorCauses;
            Unrecognized = false;
        }

        /// <summary>
        /// Leaves ErrorCauses null, which GetBytes treats like an empty list. ParseBytes uses this
        /// form when the declared length is 4.
        /// </summary>
        public SCTPAbortChunk(bool verificationTagReflected)
        {
            CanBundleWithDataAndSACKChunks = false;
            chunkType = SCTPChunkType.Abort;
            VerificationTagReflected = verificationTagReflected;
        }

        public bool VerificationTagReflected { get; set; }
        public SCTPErrorCause[] ErrorCauses { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |  Type  |0|T|  Reserved   |             Length            |
        /// +--------+-+-------------+-------------------------------+
        /// \                  zero or more Error Causes                    \
        /// +---------------------------------------------------------------+
        /// </remarks>
        public static byte[] GetBytes(SCTPAbortChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            // The T bit is the lowest bit of the flags byte, so a reflected tag gives flags 1 and
            // otherwise 0. No other flag bits are ever written.
            bytes.Add((byte)(chunk.VerificationTagReflected ? 1 : 0));

            // The length counts the header and the causes but no chunk padding. For example, one
            // 8-byte invalid-stream-identifier cause gives 4 + 8 = 12.
            int length = 4; // Type, Flags (1 byte each), Length (2 bytes, will insert later)
            if (chunk.ErrorCauses != null)
            {
                for (int i = 0; i < chunk.ErrorCauses.Length; ++i)
                {
                    length += chunk.ErrorCauses[i].GetBytes().Length;
                    bytes.AddRange(chunk.ErrorCauses[i].GetBytes());
                }
            }

            // The length is inserted only after the causes are appended, because that is when it
            // is known. Inserting at index 2 shifts the cause bytes right by two, giving the
            // layout type, flags, length, causes.
            bytes.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(length));

            return bytes.ToArray();
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |  Type  |0|T|  Reserved   |             Length            |
        /// +--------+-+-------------+-------------------------------+
        /// \                  zero or more Error Causes                    \
        /// +---------------------------------------------------------------+
        /// </remarks>
        public static SCTPAbortChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Only a flags byte exactly equal to 1 counts as reflected; any other set bit
                // makes this false.
                bool verificationTagReflected = bytes[1] == 1;
                int chunkLen = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                // A bare header has no causes, so the chunk is built with ErrorCauses left null
                // and 4 bytes consumed.
                if (chunkLen == 4)
                {
                    offsetPlus = 4;
                    return new SCTPAbortChunk(verificationTagReflected);
                }

                int indx = 4;
                System.Collections.Generic.List<SCTPErrorCause> errorCauses = new System.Collections.Generic.List<SCTPErrorCause>();
                // Each cause parser reports its own consumed size. The loop stops once indx
                // reaches or passes the declared length.
                while (indx < chunkLen)
                {
                    int currentOffsetPlus;
                    SCTPErrorCause errorCause = SCTPErrorCause.ParseBytes(bytes, indx, out currentOffsetPlus);
                    // A single cause that can't be parsed, including one with an unknown cause
                    // code, fails the whole chunk.
                    if (errorCause == null)
                    {
                        offsetPlus = 0;
                        return null;
                    }
                    indx += currentOffsetPlus;
                    errorCauses.Add(errorCause);
                }

                // No chunk-level padding is added, so offsetPlus is the 4-byte header plus the
                // summed cause sizes.
                offsetPlus = indx;
                return new SCTPAbortChunk(verificationTagReflected, errorCauses.ToArray());
            }
            catch (System.Exception)
            {
                // Any exception, such as reading past a too-short array, yields null with
                // offsetPlus 0.
                offsetPlus = 0;
                return null;
            }
        }
    }
}
