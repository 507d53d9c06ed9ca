namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Connection Bind response for TURN.
    /// </summary>
	public class ConnectionBindResponse : ConnectionBindMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="success"></param>
        public ConnectionBindResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
