namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents WebRTC Data Channel Establishment Protocol message types.
    /// </summary>
    internal class WebRTCDCEPMessageType
    {
        /// <summary>
        /// DATA_CHANNEL_OPEN.
        /// </summary>
        public const byte DataChannelOpen = 0x03;
        /// <summary>
        /// DATA_CHANNEL_ACK.
        /// </summary>
        public const byte DataChannelAck = 0x02;
    }
}
