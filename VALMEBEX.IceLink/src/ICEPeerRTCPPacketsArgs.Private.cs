/*
 * Plain holder, not derived from Dynamic, for RTCP packets tied to a peer: the ICEMediaStream, the
 * RTCPPacket array, the local ICECandidate and the remote TransportAddress, all publicly settable.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEPeerRTCPPacketsArgs
    {
        public ICEPeerRTCPPacketsArgs()
            : base()
        {

        }

        private ICEMediaStream _MediaStream;
        public ICEMediaStream MediaStream
        {
            get { return _MediaStream; }
            set { _MediaStream = value; }
        }

        /// <summary>
        /// The array reference is stored as given; changes made through it are visible to every
        /// holder of that array.
        /// </summary>
        private RTCPPacket[] _Packets;
        public RTCPPacket[] Packets
        {
            get { return _Packets; }
            set { _Packets = value; }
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
