/*
 * Abstract Message base whose Method is always Message.DataMethod; the constructor only relays
 * message type and transaction ID to the base class.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class DataMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.DataMethod;
            }
        }

        // CONSTRUCTORS

        public DataMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
