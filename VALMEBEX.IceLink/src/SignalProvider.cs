/*
 * Base class for signalling transports. Subclasses implement Start, Stop, SendOfferAnswer and
 * SendCandidate for outgoing traffic. They report incoming messages by calling RaiseOfferAnswer
 * and RaiseCandidate, which forward them to the internal ReceivedOfferAnswer and ReceivedCandidate
 * events. ConferenceId is fixed at construction.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a signalling provider to handle signalling communication.
    /// </summary>
    public abstract class SignalProvider : Dynamic
    {
        //
        // EVENTS
        //

        internal event SingleAction<ReceiveOfferAnswerArgs> ReceivedOfferAnswer;
        internal event SingleAction<ReceiveCandidateArgs> ReceivedCandidate;

        //
        // PROPERTIES
        //

        public string ConferenceId { get; private set; }

        //
        // CONSTRUCTORS
        //

        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public SignalProvider(string conferenceId)
        {
            ConferenceId = conferenceId;
        }

        //
        // METHODS
        //

        public void RaiseOfferAnswer(ReceiveOfferAnswerArgs receiveOfferAnswerArgs)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke. With no subscriber, the message is
            // dropped.
            SingleAction<ReceiveOfferAnswerArgs> receivedOfferAnswer = ReceivedOfferAnswer;
            if (receivedOfferAnswer != null)
            {
                receivedOfferAnswer.Invoke(receiveOfferAnswerArgs);
            }
        }

        public void RaiseCandidate(ReceiveCandidateArgs receiveCandidateArgs)
        {
            // Same copy-then-check pattern as RaiseOfferAnswer.
            SingleAction<ReceiveCandidateArgs> receivedCandidate = ReceivedCandidate;
            if (receivedCandidate != null)
            {
                receivedCandidate.Invoke(receiveCandidateArgs);
            }
        }

        public abstract void Start(StartArgs startArgs);

        public abstract void Stop(StopArgs stopArgs);

        public abstract void SendOfferAnswer(SendOfferAnswerArgs sendOfferAnswerArgs);

        public abstract void SendCandidate(SendCandidateArgs sendCandidateArgs);
    }
}
