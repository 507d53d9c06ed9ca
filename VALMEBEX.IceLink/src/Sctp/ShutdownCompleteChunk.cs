/*
 * Models a SHUTDOWN COMPLETE control chunk, 4 bytes in all, whose only content is the
 * verification-tag-reflected flag in its flags byte.
 */
using System;

namespace VALMEBEX.IceLink.Sctp
{
    internal class ShutdownCompleteChunk : ControlChunk
    {
        public bool VerificationTagReflected { get; set; }

        public ShutdownCompleteChunk(bool verificationTagReflected)
        {
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.ShutdownComplete;
            VerificationTagReflected = verificationTagReflected;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// The flags byte is 1 when the tag is reflected, else 0, and the length 4 is inserted at
        /// index 2.
        /// </summary>
        public static byte[] GetBytes(ShutdownCompleteChunk chunk)
        {
            ByteCollection val = new ByteCollection();
            val.Add((byte)chunk.Type);
            val.Add((byte)(chunk.VerificationTagReflected ? 1 : 0));
            val.InsertRange(2, Binary.ToBytes16(4, false));
            return val.ToArray();
        }

        /// <summary>
        /// Only a flags byte exactly equal to 1 reads as true, so 0x03 gives false. A missing byte
        /// throws, which returns null with offsetPlus 0.
        /// </summary>
        public static ShutdownCompleteChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                bool T = bytes[1] == 1;
                offsetPlus = 4;
                return new ShutdownCompleteChunk(T);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }

    }
}
