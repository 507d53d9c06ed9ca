namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base class for send messages.
    /// </summary>
    public abstract class STUNSendMessage : STUNMessage
	{
        /// <summary>
        /// Creates a base send message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        public STUNSendMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
		{
		}
	}
}
