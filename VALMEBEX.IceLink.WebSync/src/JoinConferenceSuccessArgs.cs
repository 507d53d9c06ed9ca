namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for join conference success callback method.
	/// </summary>
	public class JoinConferenceSuccessArgs : VALMEBEX.WebSync.BaseSuccessArgs
	{
		#region Fields

		/// <summary>
		/// Internal fields with getters only, so handlers read the join result but cannot change
		/// it.
		/// </summary>
		internal string _ConferenceChannel;
		/// <summary>
		/// Carries the users reported for the conference; nothing here copies the array, so a
		/// handler holds the same reference.
		/// </summary>
		internal VALMEBEX.WebSync.Chat.ChatUser[] _Users;
		internal bool _IsRejoin;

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

		/// <summary>
		/// Gets the array of chat users.
		/// </summary>
		public VALMEBEX.WebSync.Chat.ChatUser[] Users
		{
			get
			{
				return this._Users;
			}
		}

		/// <summary>
		/// Gets whether this was a rejoin operation.
		/// </summary>
		public bool IsRejoin
		{
			get
			{
				return this._IsRejoin;
			}
		}

		#endregion

		#region Constructors
		#endregion
	}
}
