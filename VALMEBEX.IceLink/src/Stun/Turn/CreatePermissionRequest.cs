namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The STUN Create Permission request for TURN.
    /// </summary>
	public class CreatePermissionRequest : CreatePermissionMessage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CreatePermissionRequest()
			: base(VALMEBEX.IceLink.Stun.MessageType.Request, Message.GenerateTransactionId())
        {
        }
    }
}
