using System;
using System.Linq;
using VALMEBEX.IceLink.Sdp.Rtcp;

namespace VALMEBEX.IceLink.Sdp.Rtp
{
    /// <summary>
    /// Class representing a real-time transport protocol ("RTP") media in an SDP description.
    /// </summary>
    public class Media : Sdp.Media
    {
		/// <summary>
		/// Audio/video profile with feedback ("AVPF") over secure real-time transport protocol ("RTP") transport protocol.
		/// </summary>
		public static string RtpSavpfTransportProtocol
		{
			get
			{
				return "RTP/SAVPF";
			}
		}

		/// <summary>
		/// Audio/video profile with feedback ("AVPF") over real-time transport protocol ("RTP") transport protocol.
		/// </summary>
		public static string RtpAvpfTransportProtocol
		{
			get
			{
				return "RTP/AVPF";
			}
		}

		/// <summary>
		/// Audio/video profile ("AVP") over secure real-time transport protocol ("RTP") transport protocol.
		/// </summary>
		public static string RtpSavpTransportProtocol
		{
			get
			{
				return "RTP/SAVP";
			}
		}

		/// <summary>
		/// Audio/video profile ("AVP") over real-time transport protocol ("RTP") transport protocol.
		/// </summary>
		public static string RtpAvpTransportProtocol
		{
			get
			{
				return "RTP/AVP";
			}
		}

		/// <summary>
		/// Audio/video profile with feedback ("AVPF") over secure real-time transport protocol ("RTP") transport layer security ("TLS") user datagram protocol ("UDP") transport protocol.
		/// </summary>
		public static string UdpTlsRtpSavpfTransportProtocol
		{
			get
			{
				return "UDP/TLS/RTP/SAVPF";
			}
		}

		/// <summary>
		/// Audio/video profile ("AVP") over secure real-time transport protocol ("RTP") transport layer security ("TLS") user datagram protocol ("UDP") transport protocol.
		/// </summary>
		public static string UdpTlsRtpSavpTransportProtocol
		{
			get
			{
				return "UDP/TLS/RTP/SAVP";
			}
		}

        /// <summary>
        /// Determines whether a given protocol supports encryption.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <returns>True if the protocol support encryption, false otherwise.</returns>
        public static bool SupportsEncryption(string protocol)
        {
            if (protocol == UdpTlsRtpSavpTransportProtocol ||
                protocol == UdpTlsRtpSavpfTransportProtocol ||
                protocol == RtpSavpTransportProtocol ||
                protocol == RtpSavpfTransportProtocol)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether a given protocol supports RTCP based feedback.
        /// </summary>
		/// <param name="protocol">The protocol.</param>
		/// <returns>True if supported, false otherwise.</returns>
		public static bool SupportsRtcpBasedFeedback(string protocol)
        {
            // UDP/TLS/RTP/SAVP has no feedback, so it is left out.
            if (protocol == RtpSavpfTransportProtocol ||
                protocol == RtpAvpfTransportProtocol ||
                protocol == UdpTlsRtpSavpfTransportProtocol)
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Generates an RTP profile.
		/// </summary>
		/// <param name="type">The RTP profile type (<see cref="StreamType.Audio"/> or <see cref="StreamType.Video"/>).</param>
		/// <param name="rtcpFeedbackSupported">Whether RTCP feedback is supported.</param>
		/// <param name="useDtls">Whether DTLS-SRTP is used.</param>
		/// <param name="useEncryption">Whether encryption is used.</param>
		/// <returns>RTP profile.</returns>
		public static string GenerateRtpProfile(StreamType type, bool rtcpFeedbackSupported, bool useDtls, bool useEncryption)
        {
			// DTLS without encryption is rejected. The non-short-circuit & is harmless here
			// because both operands are plain bools.
			if(!useEncryption & useDtls) { throw new Exception("Cannot generate RTP Profile for the case when DTLS support is required but encryption is not used. Likely, useEncryption must be set."); }

			// Only audio and video are accepted. The stream type does not affect which profile is
			// chosen.
			if (type != StreamType.Video && type != StreamType.Audio) { throw new Exception(string.Format("Cannot generate RTP Profile streams of type other than Audio or Video. {0} type supplied.", type.ToString())); }

            // With DTLS the result is the UDP/TLS form. Without it, the plain SAVP form is used.
            // Example: encryption and DTLS with feedback give "UDP/TLS/RTP/SAVPF".
            if (useEncryption)
            {
                if (useDtls)
                {
                    if (rtcpFeedbackSupported)
                    {
                        return UdpTlsRtpSavpfTransportProtocol;
                    }
                    else
                    {
                        return UdpTlsRtpSavpTransportProtocol;
                    }
                }
                else
                {
                    if (rtcpFeedbackSupported)
                    {
                        return RtpSavpfTransportProtocol;
                    }
                    else
                    {
                        return RtpSavpTransportProtocol;
                    }
                }
            }
            else
            {
                if (rtcpFeedbackSupported)
                {
                    return RtpAvpfTransportProtocol;
                }
                else
                {
                    return RtpAvpTransportProtocol;
                }
            }
        }

		/// <summary>
		/// Creates a real-time transport protocol ("RTP") media.
		/// </summary>
		/// <param name="mediaType">Media type (see <see cref="MediaType"/>).</param>
		/// <param name="transportPort">Transport port.</param>
		/// <param name="transportProtocol">Transport protocol (e.g. "RTP/AVP" or "UDP/TLS/RTP/SAVP").</param>
		/// <param name="rtpPayloadTypeNumbers">Real-time transport protocol ("RTP") payload type numbers.</param>
		public Media(string mediaType, int transportPort, string transportProtocol, int[] rtpPayloadTypeNumbers)
            : base(mediaType, transportPort, transportProtocol)
        {
			if (rtpPayloadTypeNumbers == null) { throw new Exception("rtpPayloadTypeNumbers cannot be null."); }

			string[] parts = new string[rtpPayloadTypeNumbers.Length];
            for (int c = 0; c < rtpPayloadTypeNumbers.Length; c++)
            {
                parts[c] = rtpPayloadTypeNumbers[c].ToString();
            }
            // Example: {111, 0} gives "111 0". An empty array gives an empty format description.
            FormatDescription = string.Join(" ", parts);
        }

		/// <summary>
		/// Gets the payload types from a format description.
		/// </summary>
		/// <param name="formatDesciption">The format description.</param>
		/// <returns>Payload types.</returns>
		public static int[] GetPayloadTypes(string formatDesciption)
		{
			if (formatDesciption != null && formatDesciption.Length > 0)
			{
				// Only the ends are trimmed. Repeated inner spaces produce empty tokens, which are
				// then handed to ParseIntegerValue.
				var descs = formatDesciption.Trim().Split(' ');
				var pts = new int[descs.Length];
				for (int c = 0; c < descs.Length; c++) { pts[c] = ParseAssistant.ParseIntegerValue(descs[c]); }
				return pts;
			}

			// A null or empty description gives an empty array, not null.
			return new int[0];
        }

        /// <summary>
        /// Gets the RFC specified default name of a payload given it's type.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
		/// <returns>Default name.</returns>
		public static string GetWellKnownPayloadName(int payloadType)
        {
            // Must stay in step with the static table in MapAttribute and with
            // GetWellKnownPayloadClockRate. Types that are not listed return null.
            switch (payloadType)
            {
                case 0:
                    return "PCMU";
                case 3:
                    return "GSM";
                case 4:
                    return "G723";
                case 5:
                case 6:
                    return "DVI4";
                case 7:
                    return "LPC";
                case 8:
                    return "PCMA";
                case 9:
                    return "G722";
                case 10:
                case 11:
                    return "L16";
                case 12:
                    return "QCELP";
                case 13:
                    return "CN";
                case 14:
                    return "MPA";
                case 15:
                    return "G728";
                case 16:
                case 17:
                    return "DVI4";
                case 18:
                    return "G729";
                case 25:
                    return "CelB";
                case 26:
                    return "JPEG";
                case 28:
                    return "nv";
                case 31:
                    return "H261";
                case 32:
                    return "MPV";
                case 33:
                    return "MP2T";
                case 34:
                    return "H263";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets the RFC specified default clock rate of a payload given it's type.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
		/// <returns>Default clock rate.</returns>
		public static int GetWellKnownPayloadClockRate(int payloadType)
        {
            // Returns -1 for unknown types, so callers must check before using the rate.
            switch (payloadType)
            {
                case 0:
                    return 8000;
                case 3:
                    return 8000;
                case 4:
                    return 8000;
                case 5:
                    return 8000;
                case 6:
                    return 16000;
                case 7:
                    return 8000;
                case 8:
                    return 8000;
                case 9:
                    return 8000;
                case 10:
                    return 44100;
                case 11:
                    return 44100;
                case 12:
                    return 8000;
                case 13:
                    return 8000;
                case 14:
                    return 90000;
                case 15:
                    return 8000;
                case 16:
                    return 11025;
                case 17:
                    return 22050;
                case 18:
                    return 8000;
                case 25:
                    return 90000;
                case 26:
                    return 90000;
                case 28:
                    return 90000;
                case 31:
                    return 90000;
                case 32:
                    return 90000;
                case 33:
                    return 90000;
                case 34:
                    return 90000;
                default:
                    return -1;
            }
        }
    }
}
