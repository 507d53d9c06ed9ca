namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a channel-bind request.
    /// </summary>
    public class STUNChannelBindRequest : STUNChannelBindMessage
    {
        /// <summary>
        /// Constructs a channel-bind request.
        /// </summary>
        public STUNChannelBindRequest()
            : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
