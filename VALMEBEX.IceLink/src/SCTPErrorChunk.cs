/*
 * Builds and reads the ERROR control chunk: a 4-byte header followed by a run of error causes.
 * Serialization appends every cause's bytes and then inserts the network-order length at offset 2.
 * Parsing steps through the causes with SCTPErrorCause.ParseBytes until the declared length is
 * covered. It returns null as soon as one cause fails.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPErrorChunk : SCTPControlChunk
    {
        public SCTPErrorChunk(SCTPErrorCause[] errorCauses)
        {
            // Like ABORT, this chunk is not bundled with DATA or SACK chunks.
            CanBundleWithDataAndSACKChunks = false;
            chunkType = SCTPChunkType.Error;
            ErrorCauses = errorCauses;
            Unrecognized = false;
        }

        public SCTPErrorCause[] ErrorCauses { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |   9    |0| Reserved    |             Length            |
        /// +--------+-+-------------+-------------------------------+
        /// \                    one or more Error Causes                   \
        /// +---------------------------------------------------------------+
        /// </remarks>
        public static byte[] GetBytes(SCTPErrorChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            bytes.Add((byte)0);

            // ErrorCauses must be non-null here; an empty array gives a bare 4-byte chunk.
            for (int i = 0; i < chunk.ErrorCauses.Length; i++)
            {
                bytes.AddRange(chunk.ErrorCauses[i].GetBytes());
            }

            bytes.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(bytes.Count + 2)); // +2 for the length field itself

            // No chunk-level padding is appended. Two 8-byte causes give 18 bytes before the
            // insert and a length of 20.
            return bytes.ToArray();
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |   9    |0| Reserved    |             Length            |
        /// +--------+-+-------------+-------------------------------+
        /// \                    one or more Error Causes                   \
        /// +---------------------------------------------------------------+
        /// </remarks>
        public static SCTPErrorChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int chunkLen = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                int indx = 4;
                System.Collections.Generic.List<SCTPErrorCause> errorCauses = new System.Collections.Generic.List<SCTPErrorCause>();
                // A length of 4 skips the loop and yields a chunk with an empty cause array.
                while (indx < chunkLen)
                {
                    SCTPErrorCause errorCause = SCTPErrorCause.ParseBytes(bytes, indx, out offsetPlus);
                    if (errorCause == null)
                    {
                        offsetPlus = 0;
                        return null;
                    }
                    // offsetPlus holds each cause's size in turn and is then overwritten with the
                    // total, header included.
                    indx += offsetPlus;
                    errorCauses.Add(errorCause);
                }

                offsetPlus = indx;
                return new SCTPErrorChunk(errorCauses.ToArray());
            }
            catch (System.Exception)
            {
                // Exceptions, such as an index past a short buffer, log a warning and return null
                // with offsetPlus 0.
                offsetPlus = 0;
                Log.Warn("Could not parse SCTP Error chunk");
                return null;
            }
        }
    }
}
