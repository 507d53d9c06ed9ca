namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Channel Bind response for TURN.
    /// </summary>
	public class ChannelBindResponse : ChannelBindMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="success"></param>
        public ChannelBindResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
