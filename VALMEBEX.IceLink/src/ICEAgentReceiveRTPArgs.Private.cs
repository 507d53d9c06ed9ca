/*
 * Internal args for a received RTP packet: like the RTCP counterpart it carries the ICEMediaStream
 * and stream and media indexes, but holds a single RTPPacket and adds the ICEMediaFormat.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAgentReceiveRTPArgs : Dynamic
    {
        public ICEAgentReceiveRTPArgs() : base()
        {

        }

        private ICEMediaStream _MediaStream;
        public ICEMediaStream MediaStream
        {
            get { return _MediaStream; }
            internal set { _MediaStream = value; }
        }

        /// <summary>
        /// Set alongside the packet by library code; a reader sees null if it was never assigned.
        /// </summary>
        private ICEMediaFormat _MediaFormat;
        public ICEMediaFormat MediaFormat
        {
            get { return _MediaFormat; }
            internal set { _MediaFormat = value; }
        }

        private RTPPacket _Packet;
        public RTPPacket Packet
        {
            get { return _Packet; }
            internal set { _Packet = value; }
        }

        private int _StreamIndex;
        public int StreamIndex
        {
            get { return _StreamIndex; }
            internal set { _StreamIndex = value; }
        }

        private int _MediaIndex;
        public int MediaIndex
        {
            get { return _MediaIndex; }
            internal set { _MediaIndex = value; }
        }
    }
}
