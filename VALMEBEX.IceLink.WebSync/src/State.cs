/*
 * Holds one conference session's client, channel, callbacks and unlink settings, and routes
 * signalling to single peers. Each peer instance gets its own channel, built from the conference
 * channel plus the client's instance id. The publish methods send JSON to a target peer's channel,
 * tagged by message kind. Client and ConferenceChannel must be set before InstanceId,
 * InstanceChannel or a publish is used.
 */
namespace VALMEBEX.IceLink.WebSync
{
	internal class State
	{
		#region Properties

		public VALMEBEX.WebSync.Client Client { get; set; }
		public Conference Conference { get; set; }
		public string ConferenceChannel { get; set; }

		public VALMEBEX.SingleAction<JoinConferenceSuccessArgs> OnJoinSuccess { get; set; }
		public VALMEBEX.SingleAction<JoinConferenceFailureArgs> OnJoinFailure { get; set; }
		public VALMEBEX.SingleAction<JoinConferenceCompleteArgs> OnJoinComplete { get; set; }
		public VALMEBEX.SingleAction<JoinConferenceReceiveArgs> OnJoinReceive { get; set; }
		public ShouldLinkCallback JoinShouldLink { get; set; }

		public VALMEBEX.SingleAction<LeaveConferenceSuccessArgs> OnLeaveSuccess { get; set; }
		public VALMEBEX.SingleAction<LeaveConferenceFailureArgs> OnLeaveFailure { get; set; }
		public VALMEBEX.SingleAction<LeaveConferenceCompleteArgs> OnLeaveComplete { get; set; }
		public bool UnlinkExistingOnUserJoin { get; set; }
		public bool UnlinkOnUserLeave { get; set; }
		public bool UnlinkAllOnLeaveSuccess { get; set; }

		public string InstanceId
		{
			get
			{
				return this.Client.InstanceId.ToString();
			}
		}
		/// <summary>
		/// Uses the same builder as the publish methods, so it names the channel that peers address
		/// when they publish to this client.
		/// </summary>
		public string InstanceChannel
		{
			get
			{
				return BuildInstanceChannel(this.ConferenceChannel, this.InstanceId);
			}
		}

		public static string ConferenceKey
		{
			get
			{
				return "fm.icelink.websync.state";
			}
		}

		public static string OfferAnswerTag
		{
			get
			{
				return "fm.icelink.websync.offeranswer";
			}
		}

		public static string CandidateTag
		{
			get
			{
				return "fm.icelink.websync.candidate";
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// For example, "/room" and "abc" give "/fm.icelink.websync.instance/room/abc".
		/// </summary>
		private static string BuildInstanceChannel(string conferenceChannel, string instanceId)
		{
			return "/fm.icelink.websync.instance" + conferenceChannel + "/" + instanceId;
		}

		public void PublishOfferAnswer(string instanceId, OfferAnswer offerAnswer)
		{
			var targetChannel = BuildInstanceChannel(this.ConferenceChannel, instanceId);
			// Offers, answers and candidates all go to the same instance channel, so the tag lets
			// the receiver tell them apart.
			this.Client.Publish(new VALMEBEX.WebSync.PublishArgs(targetChannel, offerAnswer.ToJson(), State.OfferAnswerTag));
		}

		public void PublishCandidate(string instanceId, Candidate candidate)
		{
			var targetChannel = BuildInstanceChannel(this.ConferenceChannel, instanceId);
			this.Client.Publish(new VALMEBEX.WebSync.PublishArgs(targetChannel, candidate.ToJson(), State.CandidateTag));
		}

		#endregion
	}
}
