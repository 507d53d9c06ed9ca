/*
 * Internal args for the before-send callback of a STUN request, echoing the message broker,
 * request, address, attempt number and TURN relay, plus a Cancel flag.
 */
namespace VALMEBEX.IceLink
{
    internal class ICESendRequestBeforeSendArgs : Dynamic
    {
        public ICESendRequestBeforeSendArgs() : base()
        {

        }

        private ICEMessageBroker _MessageBroker;
        public ICEMessageBroker MessageBroker
        {
            get { return _MessageBroker; }
            internal set { _MessageBroker = value; }
        }

        private STUNMessage _Request;
        public STUNMessage Request
        {
            get { return _Request; }
            internal set { _Request = value; }
        }

        private TransportAddress _Address;
        public TransportAddress Address
        {
            get { return _Address; }
            internal set { _Address = value; }
        }

        private int _Attempt;
        public int Attempt
        {
            get { return _Attempt; }
            internal set { _Attempt = value; }
        }

        private TransportAddress _TurnRelay;
        public TransportAddress TurnRelay
        {
            get { return _TurnRelay; }
            internal set { _TurnRelay = value; }
        }

        /// <summary>
        /// Cancel is the one property with a public setter; the others are internal. It defaults to
        /// false, and what the sender does when it is true is decided outside this class.
        /// </summary>
        private bool _Cancel;
        public bool Cancel
        {
            get { return _Cancel; }
            set { _Cancel = value; }
        }
    }
}
