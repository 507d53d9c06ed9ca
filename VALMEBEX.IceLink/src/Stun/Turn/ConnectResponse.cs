namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Connect response for TURN.
    /// </summary>
	public class ConnectResponse : ConnectMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="success"></param>
        public ConnectResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
