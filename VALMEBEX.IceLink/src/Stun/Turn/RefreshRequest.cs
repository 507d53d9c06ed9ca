namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Refresh request for TURN.
    /// </summary>
	public class RefreshRequest : RefreshMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public RefreshRequest()
			: base(VALMEBEX.IceLink.Stun.MessageType.Request, Message.GenerateTransactionId())
        {
        }
    }
}
