namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN binding indication record.
    /// </summary>
    public class STUNBindingIndication : STUNBindingMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNBindingIndication"/> class.
        /// </summary>
        public STUNBindingIndication() : base(STUNMessageType.Indication, STUNMessage.GenerateTransactionId())
        { }
    }
}
