/*
 * Bundles an OfferAnswer with optional success, failure and completion callbacks for an accept
 * operation; the constructor insists on a non-null OfferAnswer, while the callbacks start null and
 * are assigned afterwards.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEAcceptArgs : Dynamic
    {
        public ICEAcceptArgs(OfferAnswer offerAnswer) : base()
        {
            // Throws a plain System.Exception, not ArgumentNullException, so callers catching
            // argument exceptions will not catch it.
            if (offerAnswer == null)
            {
                throw new Exception("offerAnswer cannot be null.");
            }

            this.OfferAnswer = offerAnswer;
        }

        private OfferAnswer _OfferAnswer;
        public OfferAnswer OfferAnswer
        {
            get { return _OfferAnswer; }
            // Unlike the constructor, the setter does no null check.
            set { _OfferAnswer = value; }
        }

        private SingleAction<ICEAcceptSuccessArgs> _OnSuccess;
        public SingleAction<ICEAcceptSuccessArgs> OnSuccess
        {
            get { return _OnSuccess; }
            set { _OnSuccess = value; }
        }

        private SingleAction<ICEAcceptFailureArgs> _OnFailure;
        public SingleAction<ICEAcceptFailureArgs> OnFailure
        {
            get { return _OnFailure; }
            set { _OnFailure = value; }
        }

        private SingleAction<ICEAcceptCompleteArgs> _OnComplete;
        public SingleAction<ICEAcceptCompleteArgs> OnComplete
        {
            get { return _OnComplete; }
            set { _OnComplete = value; }
        }
    }
}
