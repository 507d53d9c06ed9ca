/*
 * Builds and parses the DCEP open request. The layout is fixed: message type at byte 0, channel
 * type at byte 1, priority in bytes 2 and 3, reliability parameter in bytes 4 to 7, label length
 * in bytes 8 and 9, subprotocol length in bytes 10 and 11, then the UTF-8 label followed by the
 * subprotocol. Parsing reads only the type, the lengths and the strings, so priority and
 * reliability come back as the constructor defaults, Normal and 0.
 */
using VALMEBEX.IceLink.Reliable;
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Reliable.Rtc
{
    internal class DcepDataChannelOpen : DcepMessage
    {
        public string SubProtocol{ get; private set; }
        public ChannelType ChannelType{ get; private set; }
        public string Label{ get; private set; }
        public long ReliabilityParameter{ get; private set; }
        public int ChannelPriority{ get; private set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(DcepDataChannelOpen message)
        {
            ByteCollection msgBytes = new ByteCollection();
            msgBytes.Add(BitAssistant.CastByte(message.MessageType));
            msgBytes.Add(BitAssistant.CastByte(DcepMessage.GetByteFromChannelType(message.ChannelType)));
            msgBytes.AddRange(Binary.ToBytes16(message.ChannelPriority, false));
            msgBytes.AddRange(Binary.ToBytes32(message.ReliabilityParameter, false));
            // Lengths count UTF-8 bytes, not characters; Label and SubProtocol must not be null,
            // since Encoding.UTF8.GetBytes throws on null.
            byte[] labelBytes = Encoding.UTF8.GetBytes(message.Label);
            byte[] subprotocolBytes = Encoding.UTF8.GetBytes(message.SubProtocol);
            msgBytes.AddRange(Binary.ToBytes16(labelBytes.Length, false));
            msgBytes.AddRange(Binary.ToBytes16(subprotocolBytes.Length, false));
            msgBytes.AddRange(labelBytes);
            msgBytes.AddRange(subprotocolBytes);
            return msgBytes.ToArray();
        }

        public static DcepDataChannelOpen ParseBytes(DataBuffer buffer)
        {
            try
            {
                ChannelType channeltype = DcepMessage.ParseChannelTypeByte(buffer.Read8(1));
                int labelLength = buffer.Read16(8);
                int subprotocolLength = buffer.Read16(10);
                // Example: a label length of 4 and a subprotocol length of 3 read the label from
                // bytes 12 to 15 and the subprotocol from bytes 16 to 18.
                string label = buffer.ReadUtf8String(12, labelLength);
                string subProtocol = buffer.ReadUtf8String(12 + labelLength, subprotocolLength);
                return new DcepDataChannelOpen(channeltype, label, subProtocol);
            }
            catch (Exception)
            {
                // Any read or channel-type error ends here, and callers treat null as not an open
                // request.
                return null;
            }
        }

        public DcepDataChannelOpen(ChannelType requestedChannelType) : this(requestedChannelType, "", "")
        {
            
        }

        public DcepDataChannelOpen(ChannelType requestedChannelType, string channelLabel, string subprotocol)
        {
            this.ChannelType = requestedChannelType;
            this.SubProtocol = subprotocol;
            this.MessageType = DcepMessageType.DataChannelOpen;
            this.Label = channelLabel;
            // Qualified with Reliable because inside this class the ChannelPriority property, an
            // int, hides the class of the same name.
            this.ChannelPriority = Reliable.ChannelPriority.Normal;
            this.ReliabilityParameter = 0;
        }
    }
}
