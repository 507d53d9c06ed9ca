/*
 * Abstract Message base for refresh messages; Method always returns Message.RefreshMethod,
 * whatever message type and transaction ID the constructor passes to Message.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class RefreshMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.RefreshMethod;
            }
        }

        // CONSTRUCTORS

        public RefreshMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
