/*
 * Holds one ICECandidate; unlike most args here it does not derive from Dynamic, so base() calls
 * the object constructor.
 */
namespace VALMEBEX.IceLink
{
    internal class ICELocalCandidateArgs
    {
        public ICELocalCandidateArgs()
            : base()
        {

        }

        private ICECandidate _Candidate;
        public ICECandidate Candidate
        {
            get { return _Candidate; }
            internal set { _Candidate = value; }
        }
    }
}
