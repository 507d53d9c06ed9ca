namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Connection Attempt indication for TURN.
    /// </summary>
	public class ConnectionAttemptIndication : ConnectionAttemptMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectionAttemptIndication()
			: base(VALMEBEX.IceLink.Stun.MessageType.Indication, Message.GenerateTransactionId())
        {
        }
    }
}
