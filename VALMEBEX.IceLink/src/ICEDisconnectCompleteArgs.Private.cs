/*
 * Internal completion args for a disconnect, carrying the Reason and an Exception; both are null
 * until library code assigns them, so a null Exception reads as none recorded.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEDisconnectCompleteArgs : Dynamic
    {
        public ICEDisconnectCompleteArgs() : base()
        {

        }

        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }

        private string _Reason;
        public string Reason
        {
            get { return _Reason; }
            internal set { _Reason = value; }
        }
    }
}
