namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides information about the requested bandwidth.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.8">RFC 4566 Section 5.8</a> for more information.
    /// </remarks>
    public static class SDPBandwidthType
    {
        /// <summary>
        /// Conference total.
        /// </summary>
        public static string ConferenceTotal
        {
            // These tokens are the bandwidth type names that appear in "b=<type>:<value>" lines.
            get { return "CT"; }
        }

        /// <summary>
        /// Application-specific.
        /// </summary>
        public static string ApplicationSpecific
        {
            get { return "AS"; }
        }

        /// <summary>
        /// RTCP senders.
        /// </summary>
        public static string RtcpSenders
        {
            get { return "RS"; }
        }

        /// <summary>
        /// RTCP receivers.
        /// </summary>
        public static string RtcpReceivers
        {
            get { return "RR"; }
        }

        /// <summary>
        /// Transport-independent application-specific maximum.
        /// </summary>
        public static string TransportIndependentApplicationSpecificMaximum
        {
            // TIAS is the transport-independent maximum, in contrast to AS, which includes
            // transport overhead.
            get { return "TIAS"; }
        }
    }
}
