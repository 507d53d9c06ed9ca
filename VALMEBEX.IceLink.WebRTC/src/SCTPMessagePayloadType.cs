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
    internal class SCTPMessagePayloadType
    {
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC DCEP.
        /// </summary>
        public const long PPID_WebRTC_DCEP = 50;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_STRING.
        /// </summary>
        public const long PPID_WebRTC_String = 51;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_BINARY.
        /// </summary>
        public const long PPID_WebRTC_Binary = 53;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_STRING_EMPTY.
        /// </summary>
        public const long PPID_WebRTC_String_Empty = 56;
        /// <summary>
        /// SCTP WebRTC Payload Protocol Identifier: WEBRTC_BINARY_EMPTY.
        /// </summary>
        public const long PPID_WebRTC_Binary_Empty = 57;
    }
}
