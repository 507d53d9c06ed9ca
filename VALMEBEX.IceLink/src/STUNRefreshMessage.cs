namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base class for refresh messages.
    /// </summary>
    public abstract class STUNRefreshMessage : STUNMessage
	{
        /// <summary>
        /// Creates a base refresh message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        public STUNRefreshMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
		{
		}
	}
}
