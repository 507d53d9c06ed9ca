/*
 * Carries an offer or answer received from a remote peer, with the peer's ID and optional caller
 * state, in the form RaiseOfferAnswer hands to its subscribers.
 */
namespace VALMEBEX.IceLink
{
    public class ReceiveOfferAnswerArgs
    {
        /// <summary>
        /// PeerState is null with this overload.
        /// </summary>
        public ReceiveOfferAnswerArgs(OfferAnswer offerAnswer, string peerId)
            : this(offerAnswer, peerId, null)
        {
        }

        public ReceiveOfferAnswerArgs(OfferAnswer offerAnswer, string peerId, object peerState)
        {
            this.OfferAnswer = offerAnswer;
            this.PeerId = peerId;
            this.PeerState = peerState;
        }

        //
        // PROPERTIES
        //

        public OfferAnswer OfferAnswer { get; set; }

        public string PeerId { get; set; }

        public object PeerState { get; set; }
    }
}
