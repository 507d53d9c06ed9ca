/*
 * Models a SHUTDOWN ACK control chunk that carries no body, is not bundled with DATA or SACK
 * chunks and always serializes to 4 bytes.
 */
using System;

namespace VALMEBEX.IceLink.Sctp
{
    internal class ShutdownAckChunk : ControlChunk
    {
        public ShutdownAckChunk()
        {
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.ShutdownAck;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Writes the type and a zero flags byte, then inserts the 16-bit length 4 at index 2.
        /// </summary>
        public static byte[] GetBytes(ShutdownAckChunk chunk)
        {
            ByteCollection val = new ByteCollection();
            val.Add((byte)chunk.Type);
            val.Add(0);
            val.InsertRange(2, Binary.ToBytes16(4, false));
            return val.ToArray();
        }

        /// <summary>
        /// Reads nothing from bytes and always reports 4 bytes consumed.
        /// </summary>
        public static ShutdownAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            offsetPlus = 4;
            return new ShutdownAckChunk();
        }
    }
}
