namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Send indication for TURN.
    /// </summary>
	public class SendIndication : SendMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SendIndication()
			: base(VALMEBEX.IceLink.Stun.MessageType.Indication, Message.GenerateTransactionId())
        {
        }
    }
}
