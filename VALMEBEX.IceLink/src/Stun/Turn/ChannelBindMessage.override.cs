/*
 * Abstract Message base for channel binding: Method always returns Message.ChannelBindMethod, and
 * the constructor forwards message type and transaction ID unchanged to Message.
 */
namespace VALMEBEX.IceLink.Stun.Turn {
    public abstract class ChannelBindMessage : Message {

        // PROPERTIES

        public override int Method {
            get {
                return Message.ChannelBindMethod;
            }
        }

        // CONSTRUCTORS

        public ChannelBindMessage(MessageType messageType, DataBuffer transactionId) : base(messageType, transactionId) { }
    }
}
