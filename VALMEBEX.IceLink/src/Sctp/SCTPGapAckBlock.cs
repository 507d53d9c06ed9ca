/*
 * Holds one gap ack block as two 16-bit numbers and converts it to and from a 4-byte sequence,
 * start first and end second.
 */
using System;

namespace VALMEBEX.IceLink.Sctp
{
    internal class SCTPGapAckBlock
    {
        public SCTPGapAckBlock(int start, int end)
        {
            GapAckBlockStart = start;
            GapAckBlockEnd = end;
        }

        public int GapAckBlockStart
        {
            get;
            set;
        }

        public int GapAckBlockEnd
        {
            get;
            set;
        }
        
        public byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(SCTPGapAckBlock chunk)
        {
            ByteCollection bytes = new ByteCollection();
            // Each value is written with Binary.ToBytes16, so only its low 16 bits fit the two
            // bytes.
            bytes.AddRange(Binary.ToBytes16(chunk.GapAckBlockStart, false));
            bytes.AddRange(Binary.ToBytes16(chunk.GapAckBlockEnd, false));
            return bytes.ToArray();
        }

        public static SCTPGapAckBlock ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            try
            {
                // A negative length, from a startIndex past the end, throws here and falls into
                // the catch.
                var data = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, data, 0, data.Length);
                // The start sits at offset 0 and the end at offset 2 of the copied tail.
                int gapAckBlockStart = Binary.FromBytes16(data, 0, false);
                int gapAckBlockEnd = Binary.FromBytes16(data, 2, false);
                // Tells the caller how many bytes were consumed so it can step to the next block.
                offsetPlus = 4;
                return new SCTPGapAckBlock(gapAckBlockStart, gapAckBlockEnd);
            }
            catch (Exception)
            {
                // Any failure yields null with zero bytes consumed, so callers must check for
                // null.
                offsetPlus = 0;
                return null;
            }
        }

    }
}
