namespace VALMEBEX.IceLink.Rtp
{
    /// <summary>
    /// An RTP header and the payload that goes with it.
    /// </summary>
    public class PacketPair
    {
        /// <summary>
        /// The header.
        /// </summary>
        public RtpPacketHeader Header { get; private set; }

        /// <summary>
        /// The payload.
        /// </summary>
        public DataBuffer Payload { get; private set; }

        /// <summary>
        /// Pairs a header with a payload.
        /// </summary>
        public PacketPair(RtpPacketHeader header, DataBuffer payload)
        {
            Header = header;
            Payload = payload;
        }
    }
}
