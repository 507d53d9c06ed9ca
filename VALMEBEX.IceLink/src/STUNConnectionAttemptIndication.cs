namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN connection attempt indication message.
    /// </summary>
    public class STUNConnectionAttemptIndication : STUNConnectionAttemptMessage
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public STUNConnectionAttemptIndication()
            : base(STUNMessageType.Indication, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
