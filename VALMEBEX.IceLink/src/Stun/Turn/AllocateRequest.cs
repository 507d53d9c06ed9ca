namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Allocate request for TURN.
    /// </summary>
	public class AllocateRequest : AllocateMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AllocateRequest()
			: base(VALMEBEX.IceLink.Stun.MessageType.Request, Message.GenerateTransactionId())
        {
        }
    }
}
