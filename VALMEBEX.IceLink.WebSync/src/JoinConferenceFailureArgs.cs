namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for join conference failure callback method.
	/// </summary>
	public class JoinConferenceFailureArgs : VALMEBEX.WebSync.BaseFailureArgs
	{
		#region Fields

		/// <summary>
		/// Filled in by this assembly so a failure handler can tell which conference channel the
		/// failed join targeted.
		/// </summary>
		internal string _ConferenceChannel;
		/// <summary>
		/// Carried so a failure handler can tell a failed rejoin from a failed first join.
		/// </summary>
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
