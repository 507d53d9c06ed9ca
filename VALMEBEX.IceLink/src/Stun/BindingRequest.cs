namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN binding request.
    /// </summary>
    /// <remarks>
    /// A STUN binding request.
    /// </remarks>
    public class BindingRequest : BindingMessage
    {
        /// <summary>
        /// Creates a binding request with a random transaction ID.
        /// </summary>
        public BindingRequest()
            : this(GenerateTransactionId())
        {
        }

        /// <summary>
        /// Creates a binding request with the supplied transaction ID.
        /// </summary>
        ///
        /// <param name="transactionId">The transaction ID.</param>
        public BindingRequest(DataBuffer transactionId)
            : base(MessageType.Request, transactionId)
        {
        }
    }
}
