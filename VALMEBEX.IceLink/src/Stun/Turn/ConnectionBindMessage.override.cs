/*
 * Abstract Message base that fixes Method at Message.ConnectionBindMethod; each instance differs
 * only by the message type and transaction ID given to the base constructor.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class ConnectionBindMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.ConnectionBindMethod;
            }
        }

        // CONSTRUCTORS

        public ConnectionBindMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
