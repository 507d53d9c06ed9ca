/*
 * Internal success args for a STUN request. Besides the broker, request, address, attempt count,
 * maximum and TURN relay shared with the failure and completion args, it holds the STUNMessage
 * response, the remote TransportAddress, a Relayed flag and a DiscardedPacketCount. Every property
 * has an internal setter and starts at its type default.
 */
namespace VALMEBEX.IceLink
{
    internal class ICESendRequestSuccessArgs : Dynamic
    {
        public ICESendRequestSuccessArgs() : base()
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

        /// <summary>
        /// Kept separate from Request, so both messages are available to the handler.
        /// </summary>
        private STUNMessage _Response;
        public STUNMessage Response
        {
            get { return _Response; }
            internal set { _Response = value; }
        }

        /// <summary>
        /// Kept apart from Address, which holds where the request went, so the two can hold
        /// different values.
        /// </summary>
        private TransportAddress _RemoteAddress;
        public TransportAddress RemoteAddress
        {
            get { return _RemoteAddress; }
            internal set { _RemoteAddress = value; }
        }

        private bool _Relayed;
        public bool Relayed
        {
            get { return _Relayed; }
            internal set { _Relayed = value; }
        }

        /// <summary>
        /// A plain int with no lower bound here; it reads 0 unless library code assigns it.
        /// </summary>
        private int _DiscardedPacketCount;
        public int DiscardedPacketCount
        {
            get { return _DiscardedPacketCount; }
            internal set { _DiscardedPacketCount = value; }
        }
    }
}
