namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a data indication.
    /// </summary>
    public class STUNDataIndication : STUNDataMessage
    {
        /// <summary>
        /// Constructs a data indication.
        /// </summary>
        public STUNDataIndication()
            : base(STUNMessageType.Indication, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
