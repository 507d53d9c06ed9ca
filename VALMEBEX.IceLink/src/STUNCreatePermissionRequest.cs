namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a create-permission request.
    /// </summary>
    public class STUNCreatePermissionRequest : STUNCreatePermissionMessage
    {
        /// <summary>
        /// Constructs a create-permission request.
        /// </summary>
        public STUNCreatePermissionRequest()
            : base(STUNMessageType.Request, STUNMessage.GenerateTransactionId())
        {
        }
    }
}
