/*
 * Abstract base for STUN connection-bind messages; it passes the message type and transaction ID
 * on to STUNMessage.
 */
namespace VALMEBEX.IceLink
{
    public abstract class STUNConnectionBindMessage : STUNMessage
    {
        public STUNConnectionBindMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
        {
        }
    }
}
