namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Connect request for TURN.
    /// </summary>
	public class ConnectRequest : ConnectMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectRequest()
			: base(VALMEBEX.IceLink.Stun.MessageType.Request, Message.GenerateTransactionId())
        {
        }
    }
}
