namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Create Permission response for TURN.
    /// </summary>
	public class CreatePermissionResponse : CreatePermissionMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="success"></param>
        public CreatePermissionResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
