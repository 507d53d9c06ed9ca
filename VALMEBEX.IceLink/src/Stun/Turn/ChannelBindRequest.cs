namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Channel Bind request for TURN.
    /// </summary>
	public class ChannelBindRequest : ChannelBindMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ChannelBindRequest()
			: base(VALMEBEX.IceLink.Stun.MessageType.Request, Message.GenerateTransactionId())
        {
        }
    }
}
