/*
 * Abstract Message base for connection-attempt messages; Method always yields
 * Message.ConnectionAttemptMethod, while the constructor passes its message type and transaction
 * ID straight to Message.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class ConnectionAttemptMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.ConnectionAttemptMethod;
            }
        }

        // CONSTRUCTORS

        public ConnectionAttemptMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
