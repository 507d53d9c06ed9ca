/*
 * Abstract Message base for permission creation: Method is always Message.CreatePermissionMethod,
 * and the constructor forwards its message type and transaction ID to Message unchanged.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class CreatePermissionMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.CreatePermissionMethod;
            }
        }

        // CONSTRUCTORS

        public CreatePermissionMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
