/*
 * Abstract base for STUN connection-attempt messages; it passes the message type and transaction
 * ID on to STUNMessage.
 */
namespace VALMEBEX.IceLink
{
    public abstract class STUNConnectionAttemptMessage : STUNMessage
    {
        public STUNConnectionAttemptMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
        {
        }
    }
}
