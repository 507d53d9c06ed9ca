/*
 * Builds and reads the COOKIE_ACK chunk, which has no value. Serialization always yields a 4-byte
 * header, and parsing always consumes exactly 4 bytes.
 */
namespace VALMEBEX.IceLink
{
    internal class SCTPCookieAckChunk : SCTPControlChunk
    {
        public SCTPCookieAckChunk()
        {
            // Unlike ABORT and ERROR, this chunk may share a packet with DATA and SACK chunks.
            this.CanBundleWithDataAndSACKChunks = true;
            this.chunkType = SCTPChunkType.CookieAck;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <remarks>0                   1                   2                   3
        /// 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        /// +--------+-+-------------+-------------------------------+
        /// |   11   |0| Reserved    |             Length = 4        |
        /// +--------+-+-------------+-------------------------------+
        /// </remarks>
        public static byte[] GetBytes(SCTPCookieAckChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            bytes.Add((byte)0);

            // flags, no value

            int length = 4; // Type, Flags (1 byte each), Length (2 bytes)
            // The length is fixed at 4. Inserting it at index 2 places it after type and flags, so
            // the output is the type byte, 0, then 0x00 0x04.
            bytes.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(length));

            // no value

            return bytes.ToArray();
        }

        public static SCTPCookieAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            // The input is not read at all: whatever sits at this position is accepted as a
            // COOKIE_ACK, and 4 bytes are reported as consumed.
            Log.Debug("SCTP manager received COOKIE_ACK chunk from the other party");
            offsetPlus = 4;
            return new SCTPCookieAckChunk();
        }
    }
}
