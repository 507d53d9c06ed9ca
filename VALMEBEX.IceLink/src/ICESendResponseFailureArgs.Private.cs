/*
 * Internal failure args for sending a STUN response: the response, the address, the TURN relay and
 * the Exception, all with internal setters.
 */
using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Derives from Dynamic directly, not BaseMediaStreamOutputArgs, so it has no MediaStream
    /// property.
    /// </summary>
    internal class ICESendResponseFailureArgs : Dynamic
    {
        public ICESendResponseFailureArgs() : base()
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

        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }
    }
}
