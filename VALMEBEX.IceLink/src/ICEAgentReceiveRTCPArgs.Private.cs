/*
 * Internal args for received RTCP data, carrying the ICEMediaStream, the RTCPPacket array, and
 * stream and media index values.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAgentReceiveRTCPArgs : Dynamic
    {
        public ICEAgentReceiveRTCPArgs() : base()
        {

        }

        private ICEMediaStream _MediaStream;
        public ICEMediaStream MediaStream
        {
            get { return _MediaStream; }
            internal set { _MediaStream = value; }
        }

        private RTCPPacket[] _Packets;
        public RTCPPacket[] Packets
        {
            get { return _Packets; }
            internal set { _Packets = value; }
        }

        /// <summary>
        /// Both indexes are ints that stay at 0 until assigned, so a stored 0 cannot be told apart
        /// from an unset value.
        /// </summary>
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
