/*
 * Models a SHUTDOWN control chunk that holds a cumulative TSN ack, serializes to 8 bytes and is
 * not bundled with DATA or SACK chunks.
 */
using System;

namespace VALMEBEX.IceLink.Sctp
{
    internal class ShutdownChunk : ControlChunk
    {
        public long CumulativeTsnAck { get; set; }

        public ShutdownChunk(long cumulativeTSNAck)
        {
            Type = ChunkType.Shutdown;
            this.CumulativeTsnAck = cumulativeTSNAck;
            CanBundleWithDataAndSackChunks = false;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Layout: the type, a zero flags byte and the 16-bit length 8, followed by the 32-bit
        /// cumulative ack at offset 4.
        /// </summary>
        public static byte[] GetBytes(ShutdownChunk chunk)
        {
            ByteCollection val = new ByteCollection();
            val.Add((byte)chunk.Type);
            val.Add(0);
            val.AddRange(Binary.ToBytes16(8, false));
            val.AddRange(Binary.ToBytes32(chunk.CumulativeTsnAck, false));
            return val.ToArray();
        }

        /// <summary>
        /// Reads the ack at offset 4 and reports 8 bytes consumed. Any exception, such as from a
        /// too-short array, returns null with offsetPlus 0.
        /// </summary>
        public static ShutdownChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                offsetPlus = 8;
                return new ShutdownChunk(Binary.FromBytes32(bytes, 4, false));
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }

    }
}
