namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for succeed leave conference callback method.
	/// </summary>
	public class LeaveConferenceSuccessArgs : VALMEBEX.WebSync.BaseSuccessArgs
	{
		#region Fields

		/// <summary>
		/// Filled in by this assembly so a success handler knows which conference channel was left.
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
