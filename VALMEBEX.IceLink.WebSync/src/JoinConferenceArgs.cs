namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Arguments for joining a conference.
	/// </summary>
	public class JoinConferenceArgs : VALMEBEX.WebSync.BaseInputArgs
	{
		#region Properties

		/// <summary>
		/// Gets or sets a callback to be fired when join completes.
		/// </summary>
		public VALMEBEX.SingleAction<JoinConferenceCompleteArgs> OnComplete { get; set; }

		/// <summary>
		/// Gets or sets a callback to be fired when a failure occurs.
		/// </summary>
		public VALMEBEX.SingleAction<JoinConferenceFailureArgs> OnFailure { get; set; }

		/// <summary>
		/// Gets or sets a callback to be fired when joining succeeds.
		/// </summary>
		public VALMEBEX.SingleAction<JoinConferenceSuccessArgs> OnSuccess { get; set; }

		/// <summary>
		/// Gets or sets a callback to be fired when a message is received.
		/// </summary>
		public VALMEBEX.SingleAction<JoinConferenceReceiveArgs> OnReceive { get; set; }

		/// <summary>
		/// Gets or sets a callback to be fired to determine whether to link
		/// with a remote peer.
		/// </summary>
		public ShouldLinkCallback ShouldLink { get; set; }

		/// <summary>
		/// Gets or sets the unique conference channel.
		/// </summary>
		public string ConferenceChannel { get; set; }

		/// <summary>
		/// Gets or sets the conference instance.
		/// </summary>
		public Conference Conference { get; set; }

		/// <summary>
		/// Gets or sets whether links should be removed when a user joins.
		/// </summary>
		public bool UnlinkExistingOnUserJoin { get; set; }

		/// <summary>
		/// Gets or sets whether links should be removed when a user leaves.
		/// </summary>
		public bool UnlinkOnUserLeave { get; set; }

		/// <summary>
		/// Internal, so outside callers cannot mark a join as a rejoin; this assembly sets it when
		/// it rejoins.
		/// </summary>
		internal bool Rejoin { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the JoinConferenceArgs class.
		/// </summary>
		private JoinConferenceArgs()
		{
			// Both unlink options default to true; set them false after construction to keep links
			// across user joins or leaves.
			this.UnlinkExistingOnUserJoin = true;
			this.UnlinkOnUserLeave = true;
		}

		/// <summary>
		/// Initializes a new instance of the JoinConferenceArgs class.
		/// </summary>
		/// <param name="conferenceChannel">The unique conference channel.</param>
		/// <param name="conference">The conference instance.</param>
		public JoinConferenceArgs(string conferenceChannel, Conference conference) : this()
		{
			// The private parameterless constructor forces callers through this one, so channel
			// and conference are always supplied here, though either may still be null.
			this.ConferenceChannel = conferenceChannel;
			this.Conference = conference;
		}

		#endregion
	}
}
