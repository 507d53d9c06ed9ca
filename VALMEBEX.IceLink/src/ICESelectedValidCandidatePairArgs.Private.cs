/*
 * Internal args naming the ICECandidatePair selected as valid together with an ICEMediaStream,
 * both null until library code assigns them.
 */
namespace VALMEBEX.IceLink
{
    internal class ICESelectedValidCandidatePairArgs : Dynamic
    {
        public ICESelectedValidCandidatePairArgs() : base()
        {

        }

        private ICECandidatePair _CandidatePair;
        public ICECandidatePair CandidatePair
        {
            get { return _CandidatePair; }
            internal set { _CandidatePair = value; }
        }

        private ICEMediaStream _MediaStream;
        public ICEMediaStream MediaStream
        {
            get { return _MediaStream; }
            internal set { _MediaStream = value; }
        }
    }
}
