/*
 * Represents the DCEP acknowledgement as one byte holding the ack message type; parsing ignores
 * the buffer because DcepMessage.ParseBytes has already matched that first byte.
 */
namespace VALMEBEX.IceLink.Reliable.Rtc
{
    internal class DcepDataChannelAck : DcepMessage
    {
        public DcepDataChannelAck()
        {
            this.MessageType = DcepMessageType.DataChannelAck;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(DcepDataChannelAck message)
        {
            return new byte[] { BitAssistant.CastByte(message.MessageType) };
        }

        public static DcepDataChannelAck ParseBytes(DataBuffer bytes)
        {
            return new DcepDataChannelAck();
        }
    }
}
