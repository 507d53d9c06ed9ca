using System;

namespace VALMEBEX.IceLink.Sdp.Sctp
{
    /// <summary>
    /// Class representing a stream control transmission protocol ("SCTP") media in an SDP description.
    /// </summary>
    public class Media : Sdp.Media
    {
        /// <summary>
        /// Web real-time communication data channel ("webrtc-datachannel") association usage.
        /// </summary>
        public static string WebRtcDatachannelAssociationUsage
        {
            get
            {
                return "webrtc-datachannel";
            }
        }

		/// <summary>
		/// Stream control transmission protocol ("SCTP") transport protocol.
		/// </summary>
		public static string SctpTransportProtocol
		{
			get
			{
				return "SCTP";
			}
		}

		/// <summary>
		/// Stream control transmission protocol ("SCTP") over datagram transport layer security ("DTLS") transport protocol.
		/// </summary>
		public static string SctpDtlsTransportProtocol
		{
			get
			{
				return "SCTP/DTLS";
			}
		}

		/// <summary>
		/// Datagram transport layer security ("DTLS") over stream control transmission protocol ("SCTP") transport protocol.
		/// </summary>
		public static string DtlsSctpTransportProtocol
		{
			get
			{
				return "DTLS/SCTP";
			}
		}

		/// <summary>
		/// User datagram protocol ("UDP") datagram transport layer security ("DTLS") stream control transmission protocol ("SCTP") transport protocol.
		/// </summary>
		public static string UdpDtlsSctpTransportProtocol
		{
			get
			{
				return "UDP/DTLS/SCTP";
			}
		}

		/// <summary>
		/// Transport control protocol ("TCP") datagram transport layer security ("DTLS") stream control transmission protocol ("SCTP") transport protocol.
		/// </summary>
		public static string TcpDtlsSctpTransportProtocol
		{
			get
			{
				return "TCP/DTLS/SCTP";
			}
		}

        /// <summary>
        /// Determines whether a given protocol supports encryption.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <returns>True if the protocol support encryption, false otherwise.</returns>
        public static bool SupportsEncryption(string protocol)
        {
            // Only the DTLS-framed variants count. "SCTP/DTLS" is supported by IsSupported but
            // returns false here.
            if (protocol == UdpDtlsSctpTransportProtocol ||
                protocol == DtlsSctpTransportProtocol ||
                protocol == TcpDtlsSctpTransportProtocol)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether a transport protocol is supported.
        /// </summary>
        /// <param name="protocol">The transport protocol.</param>
        /// <returns>True if the protocol is supported, false otherwise.</returns>
        public static bool IsSupported(string protocol)
        {
            // Comparison is exact and case-sensitive. "sctp" is not supported.
            if (protocol == SctpTransportProtocol ||
                protocol == SctpDtlsTransportProtocol ||
                protocol == DtlsSctpTransportProtocol ||
                protocol == UdpDtlsSctpTransportProtocol ||
                protocol == TcpDtlsSctpTransportProtocol)
            {
                return true;
            }
            return false;
        }

		/// <summary>
        /// Creates a stream control transmission protocol ("SCTP") media.
		/// </summary>
		/// <param name="mediaType">Media type (see <see cref="MediaType"/>).</param>
		/// <param name="transportPort">Transport port.</param>
		/// <param name="transportProtocol">Transport protocol (e.g. "RTP/AVP" or "TCP/BFCP").</param>
		/// <param name="associationUsage">Association usage (e.g. "webrtc-datachannel").</param>
		public Media(string mediaType, int transportPort, string transportProtocol, string associationUsage)
            : base(mediaType, transportPort, transportProtocol)
        {
			// The association usage replaces the format description, so the m= line ends in a
			// usage such as "webrtc-datachannel" rather than payload types.
			if (associationUsage == null) { throw new Exception("associationUsage cannot be null."); }
			FormatDescription = associationUsage;
		}
    }
}
