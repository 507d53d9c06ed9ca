/*
 * Internal success args for sending a STUN response, echoing the response, address and TURN relay
 * with internal setters. It derives from Dynamic directly, so it carries no MediaStream, unlike
 * the completion args.
 */
namespace VALMEBEX.IceLink
{
    internal class ICESendResponseSuccessArgs : Dynamic
    {
        public ICESendResponseSuccessArgs() : base()
        {

        }

        private STUNMessage _Response;
        public STUNMessage Response
        {
            get { return _Response; }
            internal set { _Response = value; }
        }

        private TransportAddress _Address;
        public TransportAddress Address
        {
            get { return _Address; }
            internal set { _Address = value; }
        }

        private TransportAddress _TurnRelay;
        public TransportAddress TurnRelay
        {
            get { return _TurnRelay; }
            internal set { _TurnRelay = value; }
        }
    }
}
