namespace VALMEBEX.IceLink.Reliable
{
    /// <summary>
    /// Should be used when using Reliable DataChannels over SctpTransport.
    /// </summary>
    internal enum SctpRtcPayloadProtocolIdentifier
    {
        /// <summary>
        /// These values travel on the wire and must match the peer. The empty-string and
        /// empty-binary ids mark a zero-length message.
        /// </summary>
        WebRtcDcep = 50,
        WebRtcString = 51,
        WebRtcBinary = 53,
        WebRtcEmptyString = 56,
        WebRtcEmptyBinary = 57
    }
}
