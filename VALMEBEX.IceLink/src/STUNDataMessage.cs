namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base class for data messages.
    /// </summary>
    public abstract class STUNDataMessage : STUNMessage
	{
        /// <summary>
        /// Creates a base data message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        public STUNDataMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
		{
		}
	}
}
