namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Allocate response for TURN.
    /// </summary>
	public class AllocateResponse : AllocateMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="success"></param>
        public AllocateResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
