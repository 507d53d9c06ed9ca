namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a WebRTC Data Channel Establishment Protocol DataChannelAck message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// https://tools.ietf.org/html/draft-ietf-rtcweb-data-protocol-09
    /// </para>
    /// </remarks>
    internal class WebRTCDCEPDataChannelAck : WebRTCDCEPMessage
    {
        public WebRTCDCEPDataChannelAck()
        {
            _MessageType = WebRTCDCEPMessageType.DataChannelAck;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Serializes a WebRTCDCEPDataChannelAck message into a byte array.
        /// </summary>
        /// <param name="message">The message to serialize.</param>
        public static byte[] GetBytes(WebRTCDCEPDataChannelAck message)
        {
            // The ACK is exactly one byte, the message type, with no payload.
            return new byte[] { message.MessageType };
        }

        /// <summary>
        /// Parses a raw byte array into a WebRTCDCEPDataChannelAck message.
        /// </summary>
        /// <param name="bytes">The raw bytes to parse.</param>
        public static WebRTCDCEPDataChannelAck ParseBytes(byte[] bytes)
        {
            // The content is not checked. The dispatcher has already matched the type byte.
            return new WebRTCDCEPDataChannelAck();
        }
    }
}
