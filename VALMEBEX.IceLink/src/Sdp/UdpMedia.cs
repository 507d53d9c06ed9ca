namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Class representing a user datagram protocol ("UDP") media in an SDP description.
    /// </summary>
    public class UdpMedia : Media
    {
        /// <summary>
        /// User datagram protocol ("UDP") transport protocol.
        /// </summary>
        public static string UdpTransportProtocol
        {
            get
            {
                // Always lowercase. Callers comparing transport protocols must match this case
                // exactly.
                return "udp";
            }
        }

		/// <summary>
        /// Creates a user datagram protocol ("UDP") media.
		/// </summary>
		/// <param name="mediaType">Media type (see <see cref="MediaType"/>).</param>
		/// <param name="transportPort">Transport port.</param>
		/// <param name="formatDescription">Format description (e.g. "RTP/AVP" or "t38").</param>
		public UdpMedia(string mediaType, int transportPort, string formatDescription)
            : base(mediaType, transportPort, UdpTransportProtocol, formatDescription)
        {
        }
    }
}
