namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an allocate response.
    /// </summary>
    public class STUNAllocateResponse : STUNAllocateMessage
    {
        /// <summary>
        /// Constructs an allocate response.
        /// </summary>
		/// <param name="transactionId">Transaction Id.</param>
		/// <param name="success">True if the operation succeeded.</param>
        public STUNAllocateResponse(byte[] transactionId, bool success)
            : base(success ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        {
        }
    }
}
