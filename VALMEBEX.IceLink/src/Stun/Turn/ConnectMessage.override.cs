/*
 * Abstract Message base whose Method is the constant Message.ConnectMethod, whatever MessageType
 * and transaction ID the constructor hands on to the base class.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class ConnectMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.ConnectMethod;
            }
        }

        // CONSTRUCTORS

        public ConnectMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
