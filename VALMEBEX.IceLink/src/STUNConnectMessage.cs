namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN connection message.
    /// </summary>
    public abstract class STUNConnectMessage : STUNMessage
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public STUNConnectMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
        {
        }
    }
}
