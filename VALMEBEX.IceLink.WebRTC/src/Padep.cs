using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// A depacketizer for RTP packets.
    /// </summary>
    public abstract class Padep
    {
        /// <summary>
        /// Depacketizes an RTP packet.
        /// </summary>
        public abstract byte[] Depacketize(RTPPacket packet);
    }
}
