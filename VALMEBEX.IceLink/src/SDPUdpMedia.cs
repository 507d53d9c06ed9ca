using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A class that describes a UDP media protocol.
    /// </summary>
    public class SDPUdpMedia : SDPMedia {
        /// <summary>
        /// Constructs an SDPUdpMedia based upon the specified parameters.
        /// </summary>
        /// <param name="mediaType">
        /// The media type.
        /// </param>
        /// <param name="transportPort">
        /// The transport port.
        /// </param>
        /// <param name="formatDescription">
        /// The format description. For RTP based audio (RTP/AVP), this is a list of RTP/AVP payload names
        /// (see SDPPayloadTypes). For RTP based video (udp/RTP/AVP), this is a list of RTP/AVP payload names (see SDPPayloadTypes).
        /// For T.38, use 'udptl'.
        /// </param>
        public SDPUdpMedia(String mediaType, Int32 transportPort, String formatDescription)
            : base(mediaType, transportPort, SDPUdpMedia.UdpTransportProtocol, formatDescription) {
        }

        /// <summary>
        /// Gets the string that indicates that the UDP protocol is expected.
        /// </summary>
        /// <value>
        /// The string that indicates that the UDP protocol is expected.
        /// </value>
        public static String UdpTransportProtocol {
            get {
                // Transport token passed to the base media description for every instance of this
                // class.
                return "udp";
            }
        }
    }
}
