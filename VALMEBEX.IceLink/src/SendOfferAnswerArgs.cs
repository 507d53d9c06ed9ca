namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Outgoing offer or answer. PeerState is opaque and is carried along unchanged.
    /// </summary>
    public class SendOfferAnswerArgs
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public SendOfferAnswerArgs()
        {
        }

        //
        // PROPERTIES
        //

        public OfferAnswer OfferAnswer { get; set; }

        public string PeerId { get; set; }

        public object PeerState { get; set; }
    }
}
