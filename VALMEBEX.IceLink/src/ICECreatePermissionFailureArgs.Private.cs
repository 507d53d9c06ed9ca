/*
 * Internal failure args for a permission request: the remote TransportAddress it targeted and the
 * Exception describing the failure, both assigned only by library code.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICECreatePermissionFailureArgs : Dynamic
    {
        public ICECreatePermissionFailureArgs() : base()
        {

        }

        private TransportAddress _RemoteAddress;
        public TransportAddress RemoteAddress
        {
            get { return _RemoteAddress; }
            internal set { _RemoteAddress = value; }
        }

        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }
    }
}
