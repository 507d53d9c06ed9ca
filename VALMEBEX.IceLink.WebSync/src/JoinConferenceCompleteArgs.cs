namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for join conference complete callback method.
	/// </summary>
	public class JoinConferenceCompleteArgs : VALMEBEX.WebSync.BaseCompleteArgs
	{
		#region Fields

		/// <summary>
		/// Internal with a getter only, so the value is fixed by this assembly before the callback
		/// reads it.
		/// </summary>
		internal bool _IsRejoin;

		#endregion

		#region Properties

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
