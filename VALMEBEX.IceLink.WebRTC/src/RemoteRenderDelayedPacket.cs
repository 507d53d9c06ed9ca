/*
 * Holds an RTP packet and its stream format until a due time. IsReady is true once the given
 * timestamp reaches or passes the stored one, so a stored 100 is ready at 100.
 */
namespace VALMEBEX.IceLink.WebRTC
{
    internal class RemoteRenderDelayedPacket
    {
        public RemoteRenderDelayedPacket(RTPPacket packet, StreamFormat format, long timestamp)
        {
            Packet = packet;
            Format = format;
            Timestamp = timestamp;
        }

        public RTPPacket Packet { get; set; }

        public StreamFormat Format { get; set; }

        public long Timestamp { get; set; }

        public bool IsReady(long timestamp)
        {
            return Timestamp <= timestamp;
        }
    }
}
