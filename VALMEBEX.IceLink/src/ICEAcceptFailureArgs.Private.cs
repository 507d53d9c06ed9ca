/*
 * Internal failure args for an accept operation, pairing the OfferAnswer with the Exception that
 * describes what went wrong; both start null until library code assigns them.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEAcceptFailureArgs : Dynamic
    {
        public ICEAcceptFailureArgs()
        {

        }

        private OfferAnswer _OfferAnswer;
        public OfferAnswer OfferAnswer
        {
            get { return _OfferAnswer; }
            internal set { _OfferAnswer = value; }
        }

        private Exception _Exception;
        public Exception Exception
        {
            get { return _Exception; }
            internal set { _Exception = value; }
        }
    }
}
