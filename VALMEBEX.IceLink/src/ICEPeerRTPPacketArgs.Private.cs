/*
 * Plain holder, not derived from Dynamic, for one RTP packet tied to a peer: the ICEMediaStream
 * and ICEMediaFormat, the RTPPacket, the local ICECandidate and the remote TransportAddress. Every
 * setter is public, so any code in the assembly can fill or change the fields in any order.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEPeerRTPPacketArgs
    {
        public ICEPeerRTPPacketArgs()
            : base()
        {

        }

        private ICEMediaStream _MediaStream;
        public ICEMediaStream MediaStream
        {
            get { return _MediaStream; }
            set { _MediaStream = value; }
        }

        private ICEMediaFormat _MediaFormat;
        public ICEMediaFormat MediaFormat
        {
            get { return _MediaFormat; }
            set { _MediaFormat = value; }
        }

        private RTPPacket _Packet;
        public RTPPacket Packet
        {
            get { return _Packet; }
            set { _Packet = value; }
        }

        private ICECandidate _LocalCandidate;
        public ICECandidate LocalCandidate
        {
            get { return _LocalCandidate; }
            set { _LocalCandidate = value; }
        }

        private TransportAddress _RemoteAddress;
        public TransportAddress RemoteAddress
        {
            get { return _RemoteAddress; }
            set { _RemoteAddress = value; }
        }
    }
}
