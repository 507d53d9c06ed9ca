namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a create-permission response.
    /// </summary>
    public class STUNCreatePermissionResponse : STUNCreatePermissionMessage
    {
        /// <summary>
        /// Constructs a create-permission response.
        /// </summary>
        /// <param name="transactionId">Transaction Id.</param>
        /// <param name="success">True if the operation succeeded.</param>
        public STUNCreatePermissionResponse(byte[] transactionId, bool success)
            : base(success ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        {
        }
    }
}
