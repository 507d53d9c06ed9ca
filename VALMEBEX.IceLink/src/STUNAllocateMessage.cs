namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base class for allocate messages.
    /// </summary>
    public abstract class STUNAllocateMessage : STUNMessage
	{
        /// <summary>
        /// Creates a base allocate message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        public STUNAllocateMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
		{
		}
	}
}
