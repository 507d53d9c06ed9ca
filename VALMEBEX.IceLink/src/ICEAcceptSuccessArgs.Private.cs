/*
 * Internal success args for an accept operation, pairing the OfferAnswer with an array of
 * ICEMediaStream objects; the array reference is stored as given, with no copy made here.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAcceptSuccessArgs : Dynamic
    {
        public ICEAcceptSuccessArgs()
        {

        }

        private OfferAnswer _OfferAnswer;
        public OfferAnswer OfferAnswer
        {
            get { return _OfferAnswer; }
            internal set { _OfferAnswer = value; }
        }

        private ICEMediaStream[] _MediaStreams;
        public ICEMediaStream[] MediaStreams
        {
            get { return _MediaStreams; }
            internal set { _MediaStreams = value; }
        }
    }
}
