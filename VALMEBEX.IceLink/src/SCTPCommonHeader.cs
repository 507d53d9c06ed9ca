/*
 * Models the fixed 12-byte header at the front of an SCTP packet: two 16-bit ports, then the
 * 32-bit verification tag and the 32-bit checksum, all in network byte order. GetBytes writes the
 * fields in that order, and ParseBytes reads them back from offset 0 with a fixed 12-byte advance.
 * The checksum here is carried as read; SCTPPacket computes and writes the CRC32c over the
 * finished packet.
 */
using System;

namespace VALMEBEX.IceLink
{
    //Common Header
    //0                   1                   2                   3
    //0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //+-------------------------------+-------------------------------+
    //| Source Port Number            | Destionation Port Number      |
    //+--------------------------------------------------------------+
    //| Verification Tag                                             |
    //+--------------------------------------------------------------+
    //| Checksum                                                     |
    //+--------------------------------------------------------------+

    internal class SCTPCommonHeader
    {
        public SCTPCommonHeader(int sourcePort, int destionationPort, long vTag, long checksum)
        {
            SourcePortNumber = sourcePort;
            DestinationPortNumber = destionationPort;
            VerificationTag = vTag;
            Checksum = checksum;
        }

        /// <summary>
        /// Leaves the checksum at zero, which suits outgoing headers because SCTPPacket.GetBytes
        /// overwrites bytes 8 to 11 with the CRC once the whole packet is assembled.
        /// </summary>
        public SCTPCommonHeader(int sourcePort, int destionationPort, long vTag)
        {
            SourcePortNumber = sourcePort;
            DestinationPortNumber = destionationPort;
            VerificationTag = vTag;
            Checksum = 0L;
        }
        
        public int SourcePortNumber { get; set; }

        public int DestinationPortNumber { get; set; }

        public long VerificationTag { get; set; }

        public long Checksum { get; set; }

        public byte[] GetBytes()
        {
            return GetBytes(this);
        }
        
        public static byte[] GetBytes(SCTPCommonHeader header)
        {
            ByteCollection ret = new ByteCollection();

            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(header.SourcePortNumber));
            ret.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(header.DestinationPortNumber));
            // Tag and checksum are held as longs so the full unsigned 32-bit range fits, and each
            // is written as 4 bytes.
            ret.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(header.VerificationTag));
            ret.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(header.Checksum));

            return ret.ToArray();
        }

        public static SCTPCommonHeader ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // Offsets 0, 2, 4 and 8 follow the layout above, so the input must begin at the
                // header itself.
                int sPort = BitAssistant.ToIntegerFromShortNetwork(bytes, 0);
                int dPort = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
                long tag = BitAssistant.ToLongFromIntegerNetwork(bytes, 4);
                long checksum = BitAssistant.ToLongFromIntegerNetwork(bytes, 8);

                offsetPlus = 12;
                return new SCTPCommonHeader(sPort, dPort, tag, checksum);
            }
            catch (Exception)
            {
                // Any exception from the reads yields null and a zero advance, with nothing
                // logged.
                offsetPlus = 0;
                return null;
            }
        }
    }
}
