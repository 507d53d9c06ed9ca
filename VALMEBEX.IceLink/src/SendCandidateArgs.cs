namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Outgoing candidate. PeerState is opaque and is carried along unchanged.
    /// </summary>
    public class SendCandidateArgs
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public SendCandidateArgs()
        {
        }

        //
        // PROPERTIES
        //

        public Candidate Candidate { get; set; }

        public string PeerId { get; set; }

        public object PeerState { get; set; }
    }
}
