/*
 * Internal completion args for sending a STUN response, echoing the response, address and TURN
 * relay. It derives from BaseMediaStreamOutputArgs, so unlike the success and failure args it also
 * exposes a MediaStream.
 */
namespace VALMEBEX.IceLink
{
    internal class ICESendResponseCompleteArgs : BaseMediaStreamOutputArgs
    {
        public ICESendResponseCompleteArgs() : base()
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
