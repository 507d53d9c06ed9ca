namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Well-known bandwidth types.
    /// 
    public static class BandwidthType
    {
        /// 
        /// Gets a value indicating that the total bandwidth to be used in a group or conference is asserted.
        /// 
        /// 
        /// The bandwidth type.
        /// 
        public static string ConferenceTotal
        {
            get
            {
                // These tokens are written verbatim into "b=" lines, and the comparison on the
                // other side is usually exact.
                return "CT";
            }
        }

        /// 
        /// Gets a value indicating that the bandwidth to be used for the media stream is asserted. This is interpreted as Kbps.
        /// 
        /// 
        /// The bandwidth type.
        /// 
        public static string ApplicationSpecific
        {
            get
            {
                return "AS";
            }
        }

        /// 
        /// Gets a value indicating that the RTCP bandwidth allocated to active data senders is asserted. This is interpreted as Kbps.
        /// 
        /// 
        /// The bandwidth type.
        /// 
        public static string RtcpSenders
        {
            get
            {
                return "RS";
            }
        }

        /// 
        /// Gets a value indicating that the RTCP bandwidth allocated to the receivers in the session is asserted. This is interpreted as Kbps.
        /// 
        /// 
        /// The bandwidth type.
        /// 
        public static string RtcpReceivers
        {
            get
            {
                return "RR";
            }
        }

        /// Gets a value indicating that the maximum bit rate as defined by the codec and its parameters for the payload type on the m line is desired. This is always interpreted as bits per second (bps).
        /// The bandwidth type.
        public static string TransportIndependentApplicationSpecificMaximum
        {
            get
            {
                // Unlike AS, RS and RR, TIAS values are in bits per second, so 512 kbps is written
                // as 512000.
                return "TIAS";
            }
        }
    }
}
