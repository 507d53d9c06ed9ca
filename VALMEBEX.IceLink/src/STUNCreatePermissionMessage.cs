namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base class for create-permission messages.
    /// </summary>
    public abstract class STUNCreatePermissionMessage : STUNMessage
	{
        /// <summary>
        /// Creates a base create-permission message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        public STUNCreatePermissionMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
		{
		}
	}
}
