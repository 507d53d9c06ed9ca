namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The success flag chooses the Success or Failure message type. The transaction ID must echo
    /// the request.
    /// </summary>
    public class STUNConnectionBindResponse : STUNConnectionBindMessage
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public STUNConnectionBindResponse(byte[] transactionId, bool success)
            : base(success ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        {
        }
    }
}
