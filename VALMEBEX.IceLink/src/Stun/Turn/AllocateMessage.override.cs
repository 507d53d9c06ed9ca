/*
 * Abstract Message base that pins Method to Message.AllocateMethod; only the message type and
 * transaction ID passed to the constructor vary.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class AllocateMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.AllocateMethod;
            }
        }

        // CONSTRUCTORS

        public AllocateMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
