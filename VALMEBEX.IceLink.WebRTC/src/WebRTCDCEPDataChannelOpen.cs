using System;
using System.Text;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents a WebRTC Data Channel Establishment Protocol DataChannelOpen message.
    /// </summary>
    /// <remarks>
    /// <para>
    /// https://tools.ietf.org/html/draft-ietf-rtcweb-data-protocol-09
    /// </para>
    /// </remarks>
    internal class WebRTCDCEPDataChannelOpen : WebRTCDCEPMessage
    {
        /// <summary>
        /// Only the label can be changed after construction. Subprotocol, priority and reliability
        /// parameter stay fixed.
        /// </summary>
        private string _SubProtocol;
        private long _ReliabilityParameter;
        private int _ChannelPriority;
        /// <summary>
        /// Instantiate a Data Channel Establishment Protocol message of type DataChannelOpen.
        /// </summary>
        /// <param name="requestedChannelType"></param>
        public WebRTCDCEPDataChannelOpen(byte requestedChannelType)
            : this(requestedChannelType, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// Instantiate a Data Channel Establishment Protocol message of type DataChannelOpen with a channel label and subprotocol.
        /// </summary>
        /// <param name="requestedChannelType"></param>
        /// <param name="channelLabel"></param>
        /// <param name="subprotocol"></param>
        public WebRTCDCEPDataChannelOpen(byte requestedChannelType, string channelLabel, string subprotocol)
        {
            _SubProtocol = subprotocol;
            _MessageType = WebRTCDCEPMessageType.DataChannelOpen;
            ChannelType = requestedChannelType;
            Label = channelLabel;
            _ChannelPriority = ReliableChannelPriority.NormalPriority;
            // ReliabilityParameter
            //   This field is ignored for a channel
            //   type of DATA_CHANNEL_RELIABLE.

            //   For channel types DATA_CHANNEL_PARTIAL_RELIABLE_REXMIT, it SHALL
            //   contain the numbers of retransmissions that are to be used.

            //   For channel types DATA_CHANNEL_PARTIAL_RELIABLE_TIMED, it SHALL
            //   contain the lifetime in milliseconds.
            _ReliabilityParameter = 0;
        }

        /// <summary>
        /// Gets the subprotocol or the channel.
        /// </summary>
        public string SubProtocol { get { return _SubProtocol; } }

        /// <summary>
        /// Gets the channel label.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Gets the relability parameter.
        /// </summary>
        public long ReliabilityParameter { get { return _ReliabilityParameter; } }

        /// <summary>
        /// Gets the channel priority.
        /// </summary>
        public int ChannelPriority { get { return _ChannelPriority; } }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Serializes a message into a byte array.
        /// </summary>
        /// <param name="message">The message to serialize.</param>
        public static byte[] GetBytes(WebRTCDCEPDataChannelOpen message)
        {
            // The wire layout is type(1), channel type(1), priority(2), reliability(4), label
            // length(2), subprotocol length(2), label, subprotocol. The fixed header is 12 bytes.
            // For example, label "chat" with an empty subprotocol gives 16 bytes.
            ByteCollection encodedMessage = new ByteCollection();
            encodedMessage.Add(message.MessageType);
            encodedMessage.Add(message.ChannelType);
            encodedMessage.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(message.ChannelPriority));
            encodedMessage.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(message.ReliabilityParameter));

            // The lengths are UTF-8 byte counts, not character counts. A label with multi-byte
            // characters has a length larger than its string length.
            byte[] encodedchannelLabel = Encoding.UTF8.GetBytes(message.Label);
            byte[] encodedSubprotocol = Encoding.UTF8.GetBytes(message.SubProtocol);

            // The lengths are written as 16-bit values, so each field must stay under 65536 bytes.
            encodedMessage.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(encodedchannelLabel.Length));
            encodedMessage.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(encodedSubprotocol.Length));
            encodedMessage.AddRange(encodedchannelLabel);
            encodedMessage.AddRange(encodedSubprotocol);

            return encodedMessage.ToArray();
        }

        /// <summary>
        /// Parses a raw byte array into a DataChannelOpen message.
        /// </summary>
        /// <param name="bytes">The raw bytes to parse.</param>
        /// <returns></returns>
        public static WebRTCDCEPDataChannelOpen ParseBytes(byte[] bytes)
        {
            try
            {
                // Offsets 8 and 10 hold the label and subprotocol lengths. Priority and
                // reliability parameter are not read back, so a parsed message carries the
                // defaults.
                byte channelType = bytes[1];
                int labelLength = BitAssistant.ToIntegerFromShortNetwork(bytes, 8);
                int subprotocolLength = BitAssistant.ToIntegerFromShortNetwork(bytes, 10);

                string label = Encoding.UTF8.GetString(bytes, 12, labelLength);
                string subprotocol = Encoding.UTF8.GetString(bytes, 12 + labelLength, subprotocolLength);

                return new WebRTCDCEPDataChannelOpen(channelType, label, subprotocol);
            }
            catch (Exception)
            {
                // A truncated buffer or bad lengths make this return null instead of throwing.
                // Callers must check for null.
                return null;
            }
        }

        public byte ChannelType { get; set; }
    }
}
