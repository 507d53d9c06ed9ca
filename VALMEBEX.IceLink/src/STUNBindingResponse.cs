using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN binding response record.
    /// </summary>
    public class STUNBindingResponse : STUNBindingMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNBindingResponse"/> class.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="success">if set to <c>true</c> [success].</param>
        public STUNBindingResponse(byte[] transactionId, bool success) : base((success) ? STUNMessageType.SuccessResponse : STUNMessageType.ErrorResponse, transactionId)
        { }
    }
}
