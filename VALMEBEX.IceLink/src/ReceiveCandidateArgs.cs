/*
 * Carries a candidate received from a remote peer together with that peer's ID, in the form
 * RaiseCandidate accepts.
 */
namespace VALMEBEX.IceLink
{
    public class ReceiveCandidateArgs
    {
        public ReceiveCandidateArgs(Candidate candidate, string peerId)
        {
            this.Candidate = candidate;
            this.PeerId = peerId;
        }

        //
        // PROPERTIES
        //

        public Candidate Candidate { get; set; }

        public string PeerId { get; set; }
    }
}
