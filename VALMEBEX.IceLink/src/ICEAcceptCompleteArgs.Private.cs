/*
 * Internal completion args for an accept operation; the only data it carries is an OfferAnswer,
 * assigned within the assembly.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAcceptCompleteArgs : Dynamic
    {
        public ICEAcceptCompleteArgs()
        {

        }

        private OfferAnswer _OfferAnswer;
        public OfferAnswer OfferAnswer
        {
            get { return _OfferAnswer; }
            internal set { _OfferAnswer = value; }
        }
    }
}
