/*
 * Holds the fixed 8-byte header of an RTCP report as plain properties and copies it to and from a
 * DataBuffer: version, padding and a 5-bit report count in byte 0, payload type in byte 1, a
 * 16-bit length in bytes 2 and 3, and the sender source in bytes 4 to 7. Unlike Packet, Length is
 * kept exactly as the field stores it, with no scaling.
 */
using System;

namespace VALMEBEX.IceLink.Rtcp
{
    internal class ReportPacketHeader
    {
        public static int FixedHeaderLength
        {
            get
            {
                return 8;
            }
        }

        public int Version { get; set; }

        public bool Padding { get; set; }

        public int ReportBlockCount { get; set; }

        public int PayloadType { get; set; }

        public int Length { get; set; }

        public long SynchronizationSource { get; set; }

        public ReportPacketHeader()
        {
            Version = 2;
            // -1 marks a field as not yet set; only Version starts with a real value.
            ReportBlockCount = -1;
            PayloadType = -1;
            Length = -1;
            SynchronizationSource = -1;
        }

        public ReportPacketHeader Clone()
        {
            return new ReportPacketHeader
            {
                Version = Version,
                Padding = Padding,
                ReportBlockCount = ReportBlockCount,
                PayloadType = PayloadType,
                Length = Length,
                SynchronizationSource = SynchronizationSource
            };
        }

        public void WriteTo(DataBuffer buffer, int offset)
        {
            buffer.Write2(Version, offset, 0);
            buffer.Write1(Padding, offset, 2);
            buffer.Write5(ReportBlockCount, offset, 3);
            buffer.Write8(PayloadType, offset + 1);
            buffer.Write16(Length, offset + 2);
            buffer.Write32(SynchronizationSource, offset + 4);
        }

        /// <summary>
        /// Reads only from offset 0, unlike WriteTo, and returns null when fewer than 8 bytes are
        /// present.
        /// </summary>
        public static ReportPacketHeader ReadFrom(DataBuffer buffer)
        {
            if (buffer.Length < FixedHeaderLength)
            {
                return null;
            }

            return new ReportPacketHeader()
            {
                Version = buffer.Read2(0, 0),
                Padding = buffer.Read1(0, 2),
                ReportBlockCount = buffer.Read5(0, 3),
                PayloadType = buffer.Read8(1),
                Length = buffer.Read16(2),
                SynchronizationSource = buffer.Read32(4)
            };
        }
    }
}
