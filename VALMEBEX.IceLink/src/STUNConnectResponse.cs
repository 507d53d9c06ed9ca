namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN connect response.
    /// </summary>
    public class STUNConnectResponse : STUNConnectMessage
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public STUNConnectResponse(byte[] transactionId, bool success)
            : base(success ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        {
        }
    }
}
