namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a channel-bind response.
    /// </summary>
    public class STUNChannelBindResponse : STUNChannelBindMessage
    {
        /// <summary>
        /// Constructs a channel-bind response.
        /// </summary>
        /// <param name="transactionId">Transaction Id.</param>
        /// <param name="success">True if the operation succeeded.</param>
        public STUNChannelBindResponse(byte[] transactionId, bool success)
            : base(success ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        {
        }
    }
}
