namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents SCTP payload protocol identifier.
    /// </summary>
    /// <remarks>
    /// <para>
    /// http://tools.ietf.org/html/draft-ietf-rtcweb-data-protocol-09
    /// </para>
    /// </remarks>
    internal class SCTPWebRTCPayloadProtocolIdentifier
    {
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC DCEP.
        /// </summary>
        public const long WebRTCDCEP = 50;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_STRING.
        /// </summary>
        public const long WebRTCString = 51;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_BINARY.
        /// </summary>
        public const long WebRTCBinary = 53;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_STRING_EMPTY.
        /// </summary>
        public const long WebRTCEmptyString = 56;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_BINARY_EMPTY.
        /// </summary>
        public const long WebRTCEmptyBinary = 57;
    }
}
