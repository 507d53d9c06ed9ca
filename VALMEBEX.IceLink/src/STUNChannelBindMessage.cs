namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a base class for channel-bind messages.
    /// </summary>
    public abstract class STUNChannelBindMessage : STUNMessage
	{
        /// <summary>
        /// Creates a base channel-bind message.
        /// </summary>
        /// <param name="messageType">The message type.</param>
        public STUNChannelBindMessage(STUNMessageType messageType, byte[] transactionId)
            : base(messageType, transactionId)
		{
		}
	}
}
