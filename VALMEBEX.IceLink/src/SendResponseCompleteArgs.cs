/*
 * Carries the STUN response, the address, and the TURN relay address, all settable only within
 * this assembly.
 */
namespace VALMEBEX.IceLink
{
    internal class SendResponseCompleteArgs : Dynamic
    {
        public SendResponseCompleteArgs()
        {

        }

        public VALMEBEX.IceLink.Stun.Message Response
        {
            get;
            internal set;
        }

        public TransportAddress Address
        {
            get;
            internal set;
        }

        public TransportAddress TurnRelay
        {
            get;
            internal set;
        }
    }
}
