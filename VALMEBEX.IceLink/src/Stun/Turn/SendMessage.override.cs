/*
 * Abstract Message base that pins Method to Message.SendMethod; the message type and transaction
 * ID go straight to the base constructor.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class SendMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.SendMethod;
            }
        }

        // CONSTRUCTORS

        public SendMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
