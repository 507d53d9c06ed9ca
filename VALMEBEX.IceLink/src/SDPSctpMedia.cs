/*
 * Describes an SDP media section for SCTP, storing the association usage as the format description
 * and exposing the transport protocol strings such a section can carry.
 */
using System;

namespace VALMEBEX.IceLink
{
    public class SDPSctpMedia : SDPMedia
    {
        public SDPSctpMedia(string mediaType, int transportPort, string transportProtocol, string associationUsage) : base(mediaType, transportPort, transportProtocol)
        {
            // The association usage becomes FormatDescription, so a null value is refused at
            // construction with a plain Exception.
            if (associationUsage == null)
            {
                throw new Exception("associationUsage cannot be null.");
            }
            this.FormatDescription = associationUsage;
        }

        /// <summary>
        /// Fixed spellings: SCTP on its own, SCTP and DTLS joined in both orders, and DTLS/SCTP
        /// prefixed with UDP or TCP.
        /// </summary>
        public static string SctpTransportProtocol
        {
            get
            {
                return "SCTP";
            }
        }

        public static string SctpDtlsTransportProtocol
        {
            get
            {
                return "SCTP/DTLS";
            }
        }

        public static string DtlsSctpTransportProtocol
        {
            get
            {
                return "DTLS/SCTP";
            }
        }

        public static string UdpDtlsSctpTransportProtocol
        {
            get
            {
                return "UDP/DTLS/SCTP";
            }
        }

        public static string TcpDtlsSctpTransportProtocol
        {
            get
            {
                return "TCP/DTLS/SCTP";
            }
        }
    }
}
