namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a send indication.
    /// </summary>
    public class STUNSendIndication : STUNSendMessage
    {
        /// <summary>
        /// Constructs a send indication.
        /// </summary>
        public STUNSendIndication()
            : base(STUNMessageType.Indication, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
