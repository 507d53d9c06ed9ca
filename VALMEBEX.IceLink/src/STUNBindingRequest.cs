using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN binding request record.
    /// </summary>
    public class STUNBindingRequest : STUNBindingMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNBindingRequest"/> class.
        /// </summary>
        public STUNBindingRequest() : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        { }
    }
}
