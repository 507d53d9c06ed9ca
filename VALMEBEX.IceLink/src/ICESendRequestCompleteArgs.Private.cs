/*
 * Internal completion args for a STUN request, carrying the message broker, the request, its
 * destination address, the attempt count and maximum, and the TURN relay. Unlike the success and
 * failure args it holds no response and no Exception, so it reports only the request side.
 */
namespace VALMEBEX.IceLink
{
    internal class ICESendRequestCompleteArgs : Dynamic
    {
        public ICESendRequestCompleteArgs() : base()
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

        /// <summary>
        /// Attempt and MaxAttempts are plain ints with no relation enforced between them here.
        /// </summary>
        private int _Attempt;
        public int Attempt
        {
            get { return _Attempt; }
            internal set { _Attempt = value; }
        }

        private int _MaxAttempts;
        public int MaxAttempts
        {
            get { return _MaxAttempts; }
            internal set { _MaxAttempts = value; }
        }

        private TransportAddress _TurnRelay;
        public TransportAddress TurnRelay
        {
            get { return _TurnRelay; }
            internal set { _TurnRelay = value; }
        }
    }
}
