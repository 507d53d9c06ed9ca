/*
 * Encodes the SHUTDOWN COMPLETE chunk, a 4-byte chunk whose only content is the T flag in its
 * flags byte. GetBytes sets the flags byte to 1 or 0 from VerificationTagReflected, and ParseBytes
 * reads that byte back.
 */
using System;

namespace VALMEBEX.IceLink
{
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //|   Type = 14   |Reserved     |T|           Length              |
    //+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    internal class SCTPShutdownCompleteChunk : SCTPControlChunk
    {
        public SCTPShutdownCompleteChunk(bool verificationTagReflected)
        {
            CanBundleWithDataAndSACKChunks = false;
            chunkType = SCTPChunkType.ShutdownComplete;
            VerificationTagReflected = verificationTagReflected;
            Unrecognized = false;
        }
        
        /// <summary>
        /// Carried as the lowest bit of the flags byte.
        /// </summary>
        public bool VerificationTagReflected { get; set; }
        
        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }
        
        public static byte[] GetBytes(SCTPShutdownCompleteChunk chunk)
        {
            ByteCollection ret = new ByteCollection();

            //type
            ret.Add((byte)chunk.Type);

            // chunk flags
            ret.Add((byte)(chunk.VerificationTagReflected ? 1 : 0));

            //length
            ret.InsertRange(2, BitAssistant.GetShortBytesFromIntegerNetwork(4));

            return ret.ToArray();
        }
        
        public static SCTPShutdownCompleteChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // True only when the whole flags byte equals 1.
                bool verTag = bytes[1] == 1;

                // The advance is fixed at 4, and the length field is not read.
                offsetPlus = 4;
                return new SCTPShutdownCompleteChunk(verTag);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
