namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for leave conference failure callback method.
	/// </summary>
	public class LeaveConferenceFailureArgs : VALMEBEX.WebSync.BaseFailureArgs
	{
		#region Fields

		/// <summary>
		/// Filled in by this assembly so a failure handler knows which conference channel the leave
		/// targeted.
		/// </summary>
		internal string _ConferenceChannel;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the conference channel.
		/// </summary>
		public string ConferenceChannel
		{
			get
			{
				return this._ConferenceChannel;
			}
		}

		#endregion

		#region Constructors
		#endregion
	}
}
