namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an allocate request.
    /// </summary>
    public class STUNAllocateRequest : STUNAllocateMessage
    {
        /// <summary>
        /// Constructs an allocate request.
        /// </summary>
        public STUNAllocateRequest()
            : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
