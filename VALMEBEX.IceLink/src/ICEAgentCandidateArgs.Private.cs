/*
 * Internal event args that carry a single Candidate, assigned inside the assembly and null until
 * then.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEAgentCandidateArgs : Dynamic
    {
        public ICEAgentCandidateArgs() : base()
        {

        }

        private Candidate _Candidate;
        public Candidate Candidate
        {
            get { return _Candidate; }
            internal set { _Candidate = value; }
        }
    }
}
