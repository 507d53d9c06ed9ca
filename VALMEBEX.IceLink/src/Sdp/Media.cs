/*
 * Models an SDP "m=" line and converts it to and from text. Parse drops the prefix, splits on
 * spaces and picks a type by transport protocol: a UDP media, an RTP media with integer payload
 * formats, an SCTP media, or this base type for anything else. The optional "/count" after the
 * port is applied last, to whichever object was built. ToString writes the fields back in the same
 * order and adds the port count only when it is above one.
 */
using System;
using System.Text;
using VALMEBEX.IceLink.Sdp.Rtp;
using VALMEBEX.IceLink.Sdp.Sctp;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// A media description field (m).
    /// </summary>
    public class Media
    {
        /// <summary>
        /// A media built by the base constructor starts with one port, so ToString leaves out the
        /// "/count" suffix unless a parser or caller raises it.
        /// </summary>
        private static short DefaultNumberOfPorts = 1;

        /// <summary>
        /// The media type (e.g. "audio", "video", etc.)
        /// </summary>
        public string MediaType { get; set; }

        /// <summary>
        /// The transport port (e.g. 12345)
        /// </summary>
        public int TransportPort { get; set; }
        
        /// <summary>
        /// The transport protocol (e.g. UdpMedia.UdpTransportProtocol).
        /// </summary>
        public string TransportProtocol { get; set; }

        /// <summary>
        /// The number of ports.
        /// </summary>
        public short NumberOfPorts { get; set; }

        /// <summary>
        /// The format or formats (depending on the transport protocol).
        /// </summary>
        public string FormatDescription { get; set; }

        /// <summary>
        /// Constructs a media.
        /// </summary>
        public Media()
            : base()
        {
        }

        /// <summary>
        /// Constructs a media.
        /// </summary>
        /// <param name="mediaType">The media type.</param>
        /// <param name="transportPort">The transport port.</param>
        /// <param name="transportProtocol">The transport protocol.</param>
        public Media(string mediaType, int transportPort, string transportProtocol)
            : this(mediaType, transportPort, transportProtocol, null)
        {
        }

        /// <summary>
        /// Constructs a media.
        /// </summary>
        /// <param name="mediaType">The media type.</param>
        /// <param name="transportPort">The transport port.</param>
        /// <param name="transportProtocol">The transport protocol.</param>
        /// <param name="formatDescription">The format description.</param>
        public Media(string mediaType, int transportPort, string transportProtocol, string formatDescription)
            : base()
        {
            // Only the media type and protocol are checked here; a null format description is
            // allowed and is simply left out by ToString.
            if (mediaType == null)
            {
                throw new Exception("mediaType cannot be null.");
            }
            if (transportProtocol == null)
            {
                throw new Exception("transportProtocol cannot be null.");
            }
            MediaType = mediaType;
            TransportPort = transportPort;
            NumberOfPorts = DefaultNumberOfPorts;
            TransportProtocol = transportProtocol;
            FormatDescription = formatDescription;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("m=");
            sb.Append(MediaType);
            sb.Append(" ");
            sb.Append(TransportPort.ToString());
            // A count of 2 prints as "5000/2", while a count of 1 prints as just "5000". This
            // matches Parse, where a port without a slash leaves the count as the constructor set
            // it.
            if (NumberOfPorts > 1)
            {
                sb.Append("/");
                sb.Append(NumberOfPorts.ToString());
            }
            sb.Append(" ");
            sb.Append(TransportProtocol);
            if (FormatDescription != null)
            {
                sb.Append(" ");
                sb.Append(FormatDescription);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses a media.
        /// </summary>
        /// <param name="s">A string to parse.</param>
        /// <returns>A media.</returns>
        public static Media Parse(string s)
        {
            // The line is assumed to start with the two characters "m=", which are dropped before
            // splitting.
            s = s.Substring(2);

            string[] segments = s.Split(' ');

            string mediaType = segments[0];

            // The port segment may carry a port count; "5000/2" gives parts "5000" and "2". The
            // count is applied at the end because none of the constructors called here take it.
            string[] firstParts = segments[1].Split('/');
            int transportPort = ParseAssistant.ParseIntegerValue(firstParts[0]);

            string transportProtocol = segments[2];

            // Everything after the protocol is joined back with spaces as the format description;
            // for "m=audio 5000 RTP/AVP 0 8" it is "0 8".
            string formatDescription = string.Join(" ", StringAssistant.SubArray(segments, 3));

            Media media = null;

            if (transportProtocol == UdpMedia.UdpTransportProtocol) {
                media = new UdpMedia(mediaType, transportPort, formatDescription);
            } else if (transportProtocol == VALMEBEX.IceLink.Sdp.Rtp.Media.RtpAvpTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Rtp.Media.RtpSavpTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Rtp.Media.RtpAvpfTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Rtp.Media.RtpSavpfTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Rtp.Media.UdpTlsRtpSavpTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Rtp.Media.UdpTlsRtpSavpfTransportProtocol) {
                // With no format text, the list stays a zero-length array instead of trying to
                // parse an empty string as a number.
                int[] formats = new int[0];

                if (!string.IsNullOrEmpty(formatDescription))
                {
                    string[] formatStrings = formatDescription.Split(' ');
                    formats = new int[formatStrings.Length];
                    // Each space-separated token must parse as an integer payload type; "0 8"
                    // becomes {0, 8}.
                    for (int f = 0; f < formats.Length; ++f)
                    {
                        formats[f] = ParseAssistant.ParseIntegerValue(formatStrings[f]);
                    }
                }

                media = new VALMEBEX.IceLink.Sdp.Rtp.Media(mediaType, transportPort, transportProtocol, formats);
            } else if (transportProtocol == VALMEBEX.IceLink.Sdp.Sctp.Media.DtlsSctpTransportProtocol ||
                transportProtocol == VALMEBEX.IceLink.Sdp.Sctp.Media.SctpDtlsTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Sctp.Media.SctpTransportProtocol || 
                transportProtocol == VALMEBEX.IceLink.Sdp.Sctp.Media.TcpDtlsSctpTransportProtocol ||
                transportProtocol == VALMEBEX.IceLink.Sdp.Sctp.Media.UdpDtlsSctpTransportProtocol) {
                media = new VALMEBEX.IceLink.Sdp.Sctp.Media(mediaType, transportPort, transportProtocol, formatDescription);
            } else {
                // An unrecognized protocol keeps the raw format description in this base type, so
                // the line can still be written back as it was read.
                media = new Media(mediaType, transportPort, transportProtocol, formatDescription);
            }

            // Only the part after the first slash is used; "5000/2" sets NumberOfPorts to 2, and a
            // port with no slash keeps the count set during construction.
            if (firstParts.Length == 2)
            {
                media.NumberOfPorts = ParseAssistant.ParseShortValue(firstParts[1]);
            }

            return media;
        }
    }
}
