using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An RTP media line ("m=media port RTP/AVP|RTP/SAVP|RTP/AVPF|RTP/SAVPF payload-types").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.14">RFC 4566 Section 5.14</a> for more information.
    /// </remarks>
    public class SDPRtpAvpMedia : SDPMedia
    {
        /// <summary>
        /// Creates an RTP media line.
        /// </summary>
        /// <param name="mediaType">The media type.</param>
        /// <param name="transportPort">The transport port.</param>
        /// <param name="transportProtocol">The RTP transport protocol.</param>
        /// <param name="rtpPayloadTypes">The RTP payload types.</param>
        public SDPRtpAvpMedia(string mediaType, int transportPort, string transportProtocol, int[] rtpPayloadTypes)
            : base(mediaType, transportPort, transportProtocol, GetFormatDescription(rtpPayloadTypes))
        { }

        private static string GetFormatDescription(int[] rtpPayloadTypes)
        {
            if (rtpPayloadTypes == null)
            {
                return string.Empty;
            }
            string[] formats = new string[rtpPayloadTypes.Length];
            for (int i = 0; i < formats.Length; i++)
            {
                formats[i] = rtpPayloadTypes[i].ToString();
            }
            return string.Join(" ", formats);
        }

        /// <summary>
        /// RTP/AVP (RFC 3551).
        /// </summary>
        public static string RtpAvpTransportProtocol { get { return "RTP/AVP"; } }

        /// <summary>
        /// RTP/SAVP (RFC 3711).
        /// </summary>
        public static string RtpSavpTransportProtocol { get { return "RTP/SAVP"; } }

        /// <summary>
        /// RTP/AVPF (RFC 4585).
        /// </summary>
        public static string RtpAvpfTransportProtocol { get { return "RTP/AVPF"; } }

        /// <summary>
        /// RTP/SAVPF (RFC 5124).
        /// </summary>
        public static string RtpSavpfTransportProtocol { get { return "RTP/SAVPF"; } }

        /// <summary>
        /// Gets the transport protocol for an RTP mode: the feedback profile (AVPF) for Extended.
        /// </summary>
        /// <param name="rtpMode">The RTP mode.</param>
        /// <param name="secure">Whether the media is encrypted (SRTP).</param>
        /// <returns>The transport protocol.</returns>
        public static string FromRtpMode(RtpMode rtpMode, bool secure)
        {
            if (rtpMode == RtpMode.Basic)
            {
                return secure ? RtpSavpTransportProtocol : RtpAvpTransportProtocol;
            }
            return secure ? RtpSavpfTransportProtocol : RtpAvpfTransportProtocol;
        }

        /// <summary>
        /// Gets the RTP mode of a transport protocol: Extended for a feedback profile, else Basic.
        /// </summary>
        /// <param name="transportProtocol">The transport protocol.</param>
        /// <returns>The RTP mode.</returns>
        public static RtpMode ToRtpMode(string transportProtocol)
        {
            if (transportProtocol != null && transportProtocol.EndsWith("AVPF"))
            {
                return RtpMode.Extended;
            }
            return RtpMode.Basic;
        }
    }
}
