using System;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a WebRTC Data Channel Establishment Protocol message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// https://tools.ietf.org/html/draft-ietf-rtcweb-data-protocol-09
    /// </para>
    /// </remarks>
    internal abstract class WebRTCDCEPMessage
    {
        /// <summary>
        /// The message type.
        /// </summary>
        protected byte _MessageType;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebRTCDCEPMessage"/> class.
        /// </summary>
        protected WebRTCDCEPMessage()
        {
        }

        /// <summary>
        /// Gets the message type.
        /// </summary>
        public byte MessageType { get { return _MessageType; } }

        public abstract byte[] GetBytes();

        /// <summary>
        /// Parses raw bytes into a message.
        /// </summary>
        /// <param name="value">The raw bytes.</param>
        /// <param name="startIndex">The index to begin parsing.</param>
        public static WebRTCDCEPMessage ParseBytes(byte[] value, int startIndex)
        {
            // The bytes from startIndex onward are copied, so the subtype parsers can read offsets
            // from zero.
            byte[] encodedMessage = null;
            try
            {
                encodedMessage = new byte[value.Length - (startIndex)];
                for (int i = 0; i < encodedMessage.Length; i++)
                {
                    encodedMessage[i] = value[startIndex + i];
                }
            }
            catch (Exception)
            {
                Log.Error("WebRTC: could not read DCEP message");
                return null;
            }

            // An empty remainder (startIndex equal to value.Length) leaves a zero-length array,
            // and indexing it throws here, outside the try.
            if (encodedMessage[0] == WebRTCDCEPMessageType.DataChannelOpen)
            {
                return WebRTCDCEPDataChannelOpen.ParseBytes(encodedMessage);
            }
            else if (encodedMessage[0] == WebRTCDCEPMessageType.DataChannelAck)
            {
                return WebRTCDCEPDataChannelAck.ParseBytes(encodedMessage);
            }
            // Unknown message types return null rather than throwing.
            return null;

        }
    }
}
