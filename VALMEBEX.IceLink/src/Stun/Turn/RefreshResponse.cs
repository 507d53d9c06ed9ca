namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Refresh response for TURN.
    /// </summary>
	public class RefreshResponse : RefreshMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="success"></param>
        public RefreshResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
