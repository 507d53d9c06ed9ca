namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN binding response.
    /// </summary>
    /// <remarks>
    /// A STUN binding response.
    /// </remarks>
    public class BindingResponse : BindingMessage
    {
        /// <summary>
        /// Final constructor with all properties.
        /// </summary>
        /// 
        /// <param name="transactionId">The transaction ID.</param>
        /// <param name="success">Whether this response is a success or error.</param>
        public BindingResponse(DataBuffer transactionId, bool success)
            : base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
        {
        }
    }
}
