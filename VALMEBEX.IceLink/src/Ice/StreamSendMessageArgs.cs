/*
 * Builds send-message arguments, either by copying the relay, candidate-pair, callback and
 * cancellation fields of an existing argument set or from a request and address; both constructors
 * turn off raising server-reflexive candidates.
 */
namespace VALMEBEX.IceLink.Ice {
	internal class StreamSendMessageArgs : SendMessageArgs {
		public StreamSendMessageArgs(SendMessageArgs args) : base(args.Message, args.Address) {
			RelayPassword = args.RelayPassword;
			CandidatePairId = args.CandidatePairId;
			TurnRelay = args.TurnRelay;
			OnResponse = args.OnResponse;
			OnFailure = args.OnFailure;
			Cancelled = args.Cancelled;
			RaiseServerReflexiveCandidates = false;
		}
		public StreamSendMessageArgs(VALMEBEX.IceLink.Stun.Message request, TransportAddress address) : base(request, address) {
			RaiseServerReflexiveCandidates = false;
		}
	}
}
