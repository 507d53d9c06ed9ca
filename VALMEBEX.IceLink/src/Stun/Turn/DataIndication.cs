namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Data indication for TURN.
    /// </summary>
	public class DataIndication : DataMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DataIndication()
			: base(VALMEBEX.IceLink.Stun.MessageType.Indication, Message.GenerateTransactionId())
        {
        }
    }
}
