/*
 * Encodes the SHUTDOWN ACK chunk, which has no value: a type byte, a zero flags byte and a length
 * of 4. Parsing reads nothing from its input and always reports an advance of 4.
 */
using System;

namespace VALMEBEX.IceLink
{
    //Shutdown Ack Chunk Structure
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|   Type = 8    | Chunk Flags   |      Length   = 4             |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPShutdownAckChunk : SCTPControlChunk
    {
        public SCTPShutdownAckChunk()
        {
            // Marks the chunk as one that is not bundled with DATA or SACK chunks.
            CanBundleWithDataAndSACKChunks = false;
            chunkType = SCTPChunkType.ShutdownAck;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPShutdownAckChunk chunk)
        {
            ByteCollection ret = new ByteCollection();

            //type
            ret.Add((byte)chunk.Type);

            // chunk flags
            ret.Add(0);

            //length
            ret.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(4));

            // Inserting at index 2 is the same as appending here, because exactly two bytes come
            // before it.
            return ret.ToArray();
        }

        public static SCTPShutdownAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            offsetPlus = 4;
            return new SCTPShutdownAckChunk();
        }
    }
}
