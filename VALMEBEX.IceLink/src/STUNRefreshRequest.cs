namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a refresh request.
    /// </summary>
    public class STUNRefreshRequest : STUNRefreshMessage
    {
        /// <summary>
        /// Constructs a refresh request.
        /// </summary>
        public STUNRefreshRequest()
            : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
