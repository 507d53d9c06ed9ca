using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// A RED packet.
    /// </summary>
    public class RedPacket {
        /// <summary>
        /// The last (primary) block carries no offset in its header, so it always gets zero.
        /// </summary>
        private static short DefaultTimestampOffset = 0;

        /// <summary>
        /// Gets the blocks in this packet.
        /// </summary>
        public RedBlock[] Blocks { get; private set; }
        /// <summary>
        /// Gets the primary block in this packet.
        /// </summary>
        public RedBlock Block { get { return Blocks == null ? null : Blocks[Blocks.Length - 1]; } }
        /// <summary>
        /// Initializes a new instance of the RedPacket class.
        /// </summary>
        public RedPacket(RedBlock[] blocks) {
            Blocks = blocks;
        }
        /// <summary>
        /// Parses the packet from the given bytes.
        /// </summary>
        public static RedPacket Parse(byte[] packetBytes) {
            // Null input yields null rather than throwing; every malformed case below also returns
            // null.
            if (packetBytes == null) {
                return null;
            }

            int index = 0;

            // get block info
            bool moreBlocks = true;
            ByteCollection blockPayloadTypes = new ByteCollection();
            ShortCollection blockTimestampOffsets = new ShortCollection();
            IntegerCollection blockLengths = new IntegerCollection();
            while (moreBlocks) {
                // Running out of bytes before a header with the high bit clear means the header
                // list never ended.
                if (index >= packetBytes.Length) {
                    return null;
                }
                // High bit set means another header follows; the low 7 bits are the payload type.
                moreBlocks = (packetBytes[index] & 0x80) == 0x80;
                var blockPayloadType = (byte)(packetBytes[index] & 0x7f);
                blockPayloadTypes.Add(blockPayloadType);
                index++;

                if (moreBlocks) {
                    // A non-final header needs 3 more bytes after the type byte: 14-bit timestamp
                    // offset plus 10-bit length.
                    if (index + 3 > packetBytes.Length) {
                        return null;
                    }
                    // The offset spans the first 14 bits; shifting the pair right by 2 and
                    // carrying the low 2 bits of the first byte into the second byte's top yields
                    // it as a plain 16-bit value.
                    var bytePair = BitAssistant.SubArray(packetBytes, index, 2);
                    // strip first 2 bits from first byte in pair
                    var secondTwoBits = (byte)((byte)(bytePair[0] & 0x3) << 6);
                    bytePair[0] = (byte)((byte)(bytePair[0] >> 2) & 0x3f);
                    bytePair[1] = (byte)((byte)((byte)(bytePair[1] >> 2) & 0x3f) | secondTwoBits);
                    var blockTimestampOffset = BitAssistant.ToShortNetwork(bytePair, 0);
                    blockTimestampOffsets.Add(blockTimestampOffset);
                    index++;
                    var byteSet = BitAssistant.SubArray(packetBytes, index, 2);
                    // The length starts after the 6 offset bits in this byte, so only its low 2
                    // bits belong to the length.
                    byteSet[0] = (byte)(byteSet[0] & 0x3);
                    var blockLength = BitAssistant.ToIntegerFromShortNetwork(byteSet, 0);
                    blockLengths.Add(blockLength);
                    index += 2;
                }
            }
            
            // get block data
            var redBlocks = new List<RedBlock>();
            for (int i = 0; i < blockPayloadTypes.Count; i++) {
                var blockPayloadType = blockPayloadTypes.Get(i);
                // The last header describes the primary block, whose data runs to the end of the
                // packet with no explicit length.
                if (i == blockPayloadTypes.Count - 1) {
                    redBlocks.Add(new RedBlock(blockPayloadType, DefaultTimestampOffset, BitAssistant.SubArray(packetBytes, index)));
                }
                else {
                    var blockTimestampOffset = blockTimestampOffsets.Get(i);
                    var blockLength = blockLengths.Get(i);
                    // Reject lengths that would read past the end; without this a bad length would
                    // overrun the buffer.
                    if (blockLength < 0 || blockLength > packetBytes.Length - index) {
                        return null;
                    }
                    redBlocks.Add(new RedBlock(blockPayloadType, blockTimestampOffset, BitAssistant.SubArray(packetBytes, index, blockLength)));
                    index += blockLength;
                }
            }

            return new RedPacket(redBlocks.ToArray());
        }
        /// <summary>
        /// Converts the packet to bytes.
        /// </summary>
        public byte[] GetBytes() {
            // get block bytes
            var bytes = new ByteCollection();

            // Writing only the final block, the high bit on its header byte stays clear to mark
            // it as the last one.
            for (int i = 0; i < Blocks.Length; i++) {
                var block = Blocks[i];
                bytes.Add(block.PayloadType);

                // Only a single-block packet can be written; any earlier block throws before its
                // header length is emitted.
                if (i < Blocks.Length - 1) {
                    throw new Exception("Multi-block RED packets are not currently supported.");
                }
                else {
                    bytes.AddRange(block.Payload);
                }
            }

            return bytes.ToArray();
        }
    }
}
