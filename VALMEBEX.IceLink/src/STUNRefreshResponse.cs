namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a refresh response.
    /// </summary>
    public class STUNRefreshResponse : STUNRefreshMessage
    {
        /// <summary>
        /// Constructs a refresh response.
        /// </summary>
        /// <param name="transactionId">Transaction Id.</param>
        /// <param name="success">True if the operation succeeded.</param>
        public STUNRefreshResponse(byte[] transactionId, bool success)
            : base(success ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        {
        }
    }
}
