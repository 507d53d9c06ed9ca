using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an RTP packet.
    /// </summary>
    public partial class RtpPacket
    {
        /// <summary>
        /// Creates an instance of the RTP packet class.
        /// </summary>
        public RtpPacket()
        {

        }

        /// <summary>
        /// Creates an instance of the RTP packet class.
        /// </summary>
        /// <param name="payload">The RTP payload.</param>
        public RtpPacket(DataBuffer payload)
        {
            // The buffer is sized for the 12-byte fixed header plus the payload. Contributing
            // sources and an extension are added later through resizing.
            Buffer = DataBuffer.Allocate(payload.Length + FixedHeaderLength, false);
            Buffer.Write(payload, FixedHeaderLength);
            Version = 2;
        }

        /// <summary>
        /// Gets or sets the buffer.
        /// </summary>
        /// <value>The buffer.</value>
        public DataBuffer Buffer { get; private set; }
    }
}
