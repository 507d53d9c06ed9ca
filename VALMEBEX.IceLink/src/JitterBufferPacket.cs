/*
 * Carries one RTP packet through the jitter buffer together with its timestamp, media stream,
 * media format, stream index and media index. JitterBuffer orders entries by
 * Packet.SequenceNumber, so Packet must be set before adding.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class JitterBufferPacket
    {
        #region Constructors

        public JitterBufferPacket()
        {
        }

        #endregion
        
        public Int64 Timestamp
        {
            get;
            set;
        }

        public RTPPacket Packet
        {
            get;
            set;
        }

        public ICEMediaStream MediaStream
        {
            get;
            set;
        }

        public ICEMediaFormat MediaFormat
        {
            get;
            set;
        }

        public int StreamIndex
        {
            get;
            set;
        }

        public int MediaIndex
        {
            get;
            set;
        }
    }
}
