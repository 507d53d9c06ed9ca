/*
 * Encodes the SHUTDOWN chunk: a type byte, zero flags, a fixed length of 8 and the 32-bit
 * cumulative TSN ack. ParseBytes reads only the TSN at offset 4 and always reports an advance of
 * 8.
 */
using System;

namespace VALMEBEX.IceLink
{
    //Shutdown Chunk Structure
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|   Type = 7    |   Chunk       |         Length                |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|                      Cumulative TSN Ack                       |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPShutdownChunk : SCTPControlChunk
    {
        public SCTPShutdownChunk(long cumulativeTSNAck)
        {
            chunkType = SCTPChunkType.Shutdown;
            CumulativeTSNAck = cumulativeTSNAck;
            CanBundleWithDataAndSACKChunks = false;
            Unrecognized = false;
        }

        /// <summary>
        /// Held as a long so the full unsigned 32-bit TSN range fits, and written as 4 bytes in
        /// network order.
        /// </summary>
        public long CumulativeTSNAck { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPShutdownChunk chunk)
        {
            ByteCollection ret = new ByteCollection();

            //type
            ret.Add((byte)chunk.Type);

            // chunk flags
            ret.Add(0);

            //length
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(8));

            //TSN
            ret.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(chunk.CumulativeTSNAck));

            return ret.ToArray();
        }

        public static SCTPShutdownChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The advance is fixed at 8, and the input's flags and length are not read. If the
                // TSN cannot be read, the catch returns null with a zero advance and logs nothing.
                offsetPlus = 8;
                return new SCTPShutdownChunk(BitAssistant.ToLongFromIntegerNetwork(bytes, 4));
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
