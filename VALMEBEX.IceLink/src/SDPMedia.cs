using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides the media types of a media stream.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.14">RFC 4566 Section 5.14</a> for more information.
    /// </remarks>
    public static class SDPMediaType
    {
        /// <summary>
        /// Audio.
        /// </summary>
        public static string Audio
        {
            get { return "audio"; }
        }

        /// <summary>
        /// Video.
        /// </summary>
        public static string Video
        {
            get { return "video"; }
        }

        /// <summary>
        /// Text.
        /// </summary>
        public static string Text
        {
            get { return "text"; }
        }

        /// <summary>
        /// Application.
        /// </summary>
        public static string Application
        {
            get { return "application"; }
        }

        /// <summary>
        /// Message.
        /// </summary>
        public static string Message
        {
            get { return "message"; }
        }

        /// <summary>
        /// Gets the stream type that matches the specified media type.
        /// </summary>
        /// <param name="mediaType">The media type.</param>
        /// <returns>The matching stream type.</returns>
        public static StreamType GetStreamType(string mediaType)
        {
            // Matching is ordinal and case-sensitive, so "Audio" does not match and falls through
            // to the default.
            if (mediaType == SDPMediaType.Audio) { return StreamType.Audio; }
            if (mediaType == SDPMediaType.Video) { return StreamType.Video; }
            if (mediaType == SDPMediaType.Text) { return StreamType.Text; }
            if (mediaType == SDPMediaType.Message) { return StreamType.Message; }
            // Any unrecognised media type, including null, maps to Application rather than
            // failing.
            return StreamType.Application;
        }

        /// <summary>
        /// Gets the media type that matches the specified stream type.
        /// </summary>
        /// <param name="streamType">The stream type.</param>
        /// <returns>The matching media type.</returns>
        public static string GetMediaType(StreamType streamType)
        {
            if (streamType == StreamType.Audio) { return SDPMediaType.Audio; }
            if (streamType == StreamType.Video) { return SDPMediaType.Video; }
            if (streamType == StreamType.Text) { return SDPMediaType.Text; }
            if (streamType == StreamType.Message) { return SDPMediaType.Message; }
            if (streamType == StreamType.Application) { return SDPMediaType.Application; }
            return null;
        }
    }

    /// <summary>
    /// Provides information about a media stream.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.14">RFC 4566 Section 5.14</a> for more information.
    /// One or more sets appear in the SDP session description.
    /// </remarks>
    public class SDPMedia
    {
        /// <summary>
        /// A single port is the default, and ToString writes the "/count" suffix only when the
        /// count is above one.
        /// </summary>
        private static short DefaultNumberOfPorts = 1;

        /// <summary>
        /// Creates a media description.
        /// </summary>
        /// <param name="mediaType">The media type.</param>
        /// <param name="transportPort">The transport port.</param>
        /// <param name="transportProtocol">The transport protocol.</param>
        public SDPMedia(string mediaType, int transportPort, string transportProtocol) : this(mediaType, transportPort, transportProtocol, null) { }

        /// <summary>
        /// Creates a media description.
        /// </summary>
        /// <param name="mediaType">The media type.</param>
        /// <param name="transportPort">The transport port.</param>
        /// <param name="transportProtocol">The transport protocol.</param>
        /// <param name="formatDescription">The format description.</param>
        public SDPMedia(string mediaType, int transportPort, string transportProtocol, string formatDescription)
        {
            if (mediaType == null) { throw new Exception("mediaType cannot be null."); }
            if (transportProtocol == null) { throw new Exception("transportProtocol cannot be null."); }

            MediaType = mediaType;
            TransportPort = transportPort;
            // The port count is not a constructor argument; Parse sets it afterwards when the port
            // field has a "/count" part.
            NumberOfPorts = SDPMedia.DefaultNumberOfPorts;
            TransportProtocol = transportProtocol;
            FormatDescription = formatDescription;
        }

        /// <summary>
        /// Gets or sets the media type.
        /// </summary>
        /// <value>The media type.</value>
        public string MediaType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the transport port.
        /// </summary>
        /// <value>The transport port.</value>
        public int TransportPort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the transport protocol.
        /// </summary>
        /// <value>The transport protocol.</value>
        public string TransportProtocol
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Gets or sets the number of ports.
        /// </summary>
        /// <value>The number of ports.</value>
        public short NumberOfPorts
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the format description.
        /// </summary>
        /// <value>The format description.</value>
        public string FormatDescription
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the SCTP port (WebRTC extension).
        /// </summary>
        /// <value>The SCTP port (WebRTC extension).</value>
        public int SctpPort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the string representation.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            // The output has the form "m=<media> <port>[/<count>] <proto> [<fmt>]", for example
            // "m=audio 5004/2 RTP/AVP 0 8".
            b.Append("m="); b.Append(MediaType); b.Append(" "); b.Append(TransportPort.ToString());
            // A count of 1 or less is left out, so an explicit "/1" in parsed input is lost when
            // the description is written again.
            if (NumberOfPorts > 1)
            {
                b.Append("/"); b.Append(NumberOfPorts.ToString());
            }
            b.Append(" "); b.Append(TransportProtocol);
            // An empty but non-null format description still adds a trailing space.
            if (FormatDescription != null)
            {
                b.Append(" "); b.Append(FormatDescription);
            }
            
            return b.ToString();
        }

        /// <summary>
        /// Parses the specified string representation.
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed object.</returns>
        public static SDPMedia Parse(string s)
        {
            //strip prefix
            s = s.Substring(2);

            //split
            string[] mParts = s.Split(new char[] { ' ' });
            // The input is assumed to have at least three space-separated fields; fewer fields
            // make the index access throw. Repeated spaces produce empty fields and shift the
            // positions.
            string mediaType = mParts[0];

            //port(s)
            string[] pParts = mParts[1].Split(new char[] { '/' });
            // For "5004/2", pParts is ["5004", "2"], so the port is 5004 and the count is set at
            // the end.
            int transportPort = ParseAssistant.ParseIntegerValue(pParts[0]);

            //protocol
            string transportProtocol = mParts[2];

            //format description
            string formatDescription = string.Join(" ", StringAssistant.SubArray(mParts, 3));

            //create media
            SDPMedia media;
            // The transport protocol alone decides which subclass is built, so the format text is
            // interpreted per protocol.
            if (transportProtocol == SDPUdpMedia.UdpTransportProtocol)
            {
                media = new SDPUdpMedia(mediaType, transportPort, formatDescription);
            }
            else if (transportProtocol == SDPRtpAvpMedia.RtpAvpTransportProtocol || transportProtocol == SDPRtpAvpMedia.RtpSavpTransportProtocol ||
                    transportProtocol == SDPRtpAvpMedia.RtpAvpfTransportProtocol || transportProtocol == SDPRtpAvpMedia.RtpSavpfTransportProtocol)
            {
                // With no format tokens the RTP media gets an empty array rather than null.
                int[] formatDescriptionInts = new int[0];
                if (!string.IsNullOrEmpty(formatDescription))
                {
                    string[] fParts = formatDescription.Split(new char[] { ' ' });
                    formatDescriptionInts = new int[fParts.Length];
                    for (int i = 0; i < formatDescriptionInts.Length; i++)
                    {
                        // Every RTP format token must be an integer payload type, for example "0 8
                        // 101" gives [0, 8, 101].
                        formatDescriptionInts[i] = ParseAssistant.ParseIntegerValue(fParts[i]);
                    }
                }
                media = new SDPRtpAvpMedia(mediaType, transportPort, transportProtocol, formatDescriptionInts);
            }
            else
            {
                media = new SDPMedia(mediaType, transportPort, transportProtocol, formatDescription);
            }
            // The count is applied after construction because none of the constructors take it.
            if (pParts.Length == 2)
            {
                media.NumberOfPorts = ParseAssistant.ParseShortValue(pParts[1]);
            }
            return media;
        }
    }
}
