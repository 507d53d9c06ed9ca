namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN connect request.
    /// </summary>
    public class STUNConnectRequest : STUNConnectMessage
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public STUNConnectRequest()
            : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
