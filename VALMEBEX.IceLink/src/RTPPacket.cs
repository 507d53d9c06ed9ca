using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An RTP packet: the fixed 12-byte header, contributing sources, an optional header
    /// extension and the payload.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc3550#section-5.1">RFC 3550 Section 5.1</a> for more information.
    /// </remarks>
    public class RTPPacket
    {
        /// <summary>
        /// Creates a packet with an empty payload.
        /// </summary>
        public RTPPacket()
            : this(new byte[0])
        { }

        /// <summary>
        /// Creates a packet. The sequence number is unset (-1) until the stream assigns one.
        /// </summary>
        /// <param name="payload">The payload.</param>
        public RTPPacket(byte[] payload)
        {
            Payload = payload ?? new byte[0];
            SequenceNumber = -1;
            ContributingSources = new long[0];
        }

        /// <summary>
        /// Gets the length of the fixed header.
        /// </summary>
        public static int HeaderLength
        {
            get { return 12; }
        }

        /// <summary>
        /// Gets or sets the marker bit.
        /// </summary>
        public bool Marker { get; set; }

        /// <summary>
        /// Gets or sets the payload type (7 bits).
        /// </summary>
        public byte PayloadType { get; set; }

        /// <summary>
        /// Gets or sets the sequence number (0 to 65535, or -1 if unset).
        /// </summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        public long Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get; set; }

        /// <summary>
        /// Gets or sets the contributing sources (at most 15).
        /// </summary>
        public long[] ContributingSources { get; set; }

        /// <summary>
        /// Gets or sets the header extension (profile-specific 16 bits, length and data), or null.
        /// </summary>
        public byte[] HeaderExtension { get; set; }

        /// <summary>
        /// Gets or sets the payload.
        /// </summary>
        public byte[] Payload { get; set; }

        /// <summary>
        /// Gets the sequence number delta between a sequence number and the last one, taking the
        /// nearer direction around the 16-bit wrap (2 after 65534 gives 4).
        /// </summary>
        /// <param name="sequenceNumber">The current sequence number.</param>
        /// <param name="lastSequenceNumber">The last sequence number.</param>
        /// <returns>The delta.</returns>
        public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber)
        {
            int delta = sequenceNumber - lastSequenceNumber;
            if (delta < -32768)
            {
                delta += 65536;
            }
            else if (delta > 32768)
            {
                delta -= 65536;
            }
            return delta;
        }

        /// <summary>
        /// Gets the bytes of the packet. Padding of a parsed packet is not kept, so none is written.
        /// </summary>
        /// <returns>The bytes.</returns>
        public byte[] GetBytes()
        {
            long[] contributingSources = ContributingSources ?? new long[0];
            if (contributingSources.Length > 15)
            {
                throw new Exception("An RTP packet cannot have more than 15 contributing sources.");
            }

            ByteCollection bytes = new ByteCollection();
            bytes.Add((byte)(0x80 | (HeaderExtension != null ? 0x10 : 0x00) | contributingSources.Length));
            bytes.Add((byte)((Marker ? 0x80 : 0x00) | (PayloadType & 0x7F)));
            bytes.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(SequenceNumber < 0 ? 0 : SequenceNumber));
            bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(Timestamp));
            bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(SynchronizationSource));
            foreach (long contributingSource in contributingSources)
            {
                bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(contributingSource));
            }
            if (HeaderExtension != null)
            {
                bytes.AddRange(HeaderExtension);
            }
            bytes.AddRange(Payload);
            return bytes.ToArray();
        }

        /// <summary>
        /// Parses a packet.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>The packet, or null if the bytes are not an RTP version 2 packet.</returns>
        public static RTPPacket ParseBytes(byte[] bytes)
        {
            return ParseBytes(bytes, (bytes == null) ? 0 : bytes.Length);
        }

        /// <summary>
        /// Parses a packet from the first bytes of a buffer.
        /// </summary>
        /// <param name="bytes">The buffer.</param>
        /// <param name="length">The packet length.</param>
        /// <returns>The packet, or null if the bytes are not an RTP version 2 packet.</returns>
        public static RTPPacket ParseBytes(byte[] bytes, int length)
        {
            if (bytes == null || length < HeaderLength || length > bytes.Length || (bytes[0] >> 6) != 2)
            {
                return null;
            }

            RTPPacket packet = new RTPPacket();
            bool padding = (bytes[0] & 0x20) != 0;
            bool extension = (bytes[0] & 0x10) != 0;
            int contributingSourceCount = bytes[0] & 0x0F;
            packet.Marker = (bytes[1] & 0x80) != 0;
            packet.PayloadType = (byte)(bytes[1] & 0x7F);
            packet.SequenceNumber = BitAssistant.ToIntegerFromShortNetwork(bytes, 2);
            packet.Timestamp = BitAssistant.ToLongFromIntegerNetwork(bytes, 4);
            packet.SynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(bytes, 8);

            int offset = HeaderLength;
            if (offset + contributingSourceCount * 4 > length)
            {
                return null;
            }
            packet.ContributingSources = new long[contributingSourceCount];
            for (int i = 0; i < contributingSourceCount; i++)
            {
                packet.ContributingSources[i] = BitAssistant.ToLongFromIntegerNetwork(bytes, offset);
                offset += 4;
            }

            if (extension)
            {
                if (offset + 4 > length)
                {
                    return null;
                }
                // The length field counts 32-bit words after the 4-byte extension header.
                int extensionLength = 4 + BitAssistant.ToIntegerFromShortNetwork(bytes, offset + 2) * 4;
                if (offset + extensionLength > length)
                {
                    return null;
                }
                packet.HeaderExtension = BitAssistant.SubArray(bytes, offset, extensionLength);
                offset += extensionLength;
            }

            int payloadLength = length - offset;
            if (padding && payloadLength > 0)
            {
                // The last byte counts the padding bytes, itself included.
                payloadLength -= bytes[length - 1];
                if (payloadLength < 0)
                {
                    return null;
                }
            }
            packet.Payload = BitAssistant.SubArray(bytes, offset, payloadLength);
            return packet;
        }
    }
}
