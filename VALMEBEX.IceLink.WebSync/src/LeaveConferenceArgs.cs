namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Arguments for leaving a conference.
	/// </summary>
	public class LeaveConferenceArgs : VALMEBEX.WebSync.BaseInputArgs
	{
		#region Properties

		/// <summary>
		/// Gets or sets a callback to be fired when the operation completes.
		/// </summary>
		public VALMEBEX.SingleAction<LeaveConferenceCompleteArgs> OnComplete { get; set; }

		/// <summary>
		/// Gets or sets a callback to be fired when the operation fails.
		/// </summary>
		public VALMEBEX.SingleAction<LeaveConferenceFailureArgs> OnFailure { get; set; }

		/// <summary>
		/// Gets or sets a callback to be fired when the operation succeeds.
		/// </summary>
		public VALMEBEX.SingleAction<LeaveConferenceSuccessArgs> OnSuccess { get; set; }

		/// <summary>
		/// Gets or sets a the conference channel.
		/// </summary>
		public string ConferenceChannel { get; set; }

		/// <summary>
		/// Gets or sets whether all links should be removed on success.
		/// </summary>
		public bool UnlinkAllOnSuccess { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the LeaveConferenceArgs class.
		/// </summary>
		private LeaveConferenceArgs()
		{
			// Defaults to true, so a leave drops every link on success unless the caller clears
			// this after construction.
			this.UnlinkAllOnSuccess = true;
		}

		/// <summary>
		/// Initializes a new instance of the LeaveConferenceArgs class.
		/// </summary>
		/// <param name="conferenceChannel">The unique conference channel.</param>
		public LeaveConferenceArgs(string conferenceChannel) : this()
		{
			// The parameterless constructor is private, so every instance gets a channel and the
			// unlink default from the chain above.
			this.ConferenceChannel = conferenceChannel;
		}

		#endregion
	}
}
