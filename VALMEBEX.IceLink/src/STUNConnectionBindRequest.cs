namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN connection bind request.
    /// </summary>
    public class STUNConnectionBindRequest : STUNConnectionBindMessage
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public STUNConnectionBindRequest()
            : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
