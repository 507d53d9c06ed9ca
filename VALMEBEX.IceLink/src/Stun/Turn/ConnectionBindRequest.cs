namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Connection Bind request for TURN.
    /// </summary>
	public class ConnectionBindRequest : ConnectionBindMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectionBindRequest()
			: base(VALMEBEX.IceLink.Stun.MessageType.Request, Message.GenerateTransactionId())
        {
        }
    }
}
