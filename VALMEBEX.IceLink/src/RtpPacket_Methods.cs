using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTP packet.
    /// </summary>
    public partial class RtpPacket
    {
        /// <summary>
        /// Gets the sequence number delta between the given sequence number and the last.
        /// </summary>
        /// <returns>The sequence number delta.</returns>
        /// <param name="sequenceNumber">The current sequence number.</param>
        /// <param name="lastSequenceNumber">The last sequence number.</param>
        public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber)
        {
            // Sequence numbers wrap at 65536, so the nearer direction is chosen: 2 minus 65534
            // gives -65532, which becomes 4.
            var delta = sequenceNumber - lastSequenceNumber;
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
        /// Wraps a buffer in an RTP packet, if the buffer meets the minimum requirements.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>An RTP packet.</returns>
        public static RtpPacket Wrap(DataBuffer buffer)
        {
            // Anything shorter than 12 bytes cannot hold a fixed header.
            if (buffer.Length < FixedHeaderLength)
            {
                return null;
            }

            var packet = new RtpPacket { Buffer = buffer };
            if (packet.Version != 2)
            {
                return null;
            }

            // Payload types 72 to 85 are rejected as RTP; these numbers overlap RTCP packet types
            // when the two are multiplexed on one port.
            if (packet.PayloadType >= 72 && packet.PayloadType <= 85)
            {
                return null;
            }

            // These checks stop later reads at offsets past the end of the buffer.
            if (packet.ContributingSourcesLength > buffer.Length)
            {
                return null;
            }

            if (packet.HeaderExtensionLength > buffer.Length)
            {
                return null;
            }

            if (packet.HeaderLength > buffer.Length)
            {
                return null;
            }

            return packet;
        }
    }
}
