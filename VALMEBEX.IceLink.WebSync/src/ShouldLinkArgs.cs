namespace VALMEBEX.IceLink.WebSync
{
	/// <summary>
	/// Argument container for join conference should link complete callback method.
	/// </summary>
	public class ShouldLinkArgs : VALMEBEX.WebSync.BaseSuccessArgs
	{
		#region Fields

		/// <summary>
		/// Internal so only code in this assembly fills it in before raising the callback; callers
		/// see it read-only through JoinedPeer.
		/// </summary>
		internal PeerClient _JoinedPeer;
		/// <summary>
		/// Set per joined peer, so each side of a link learns which one starts it.
		/// </summary>
		internal bool _Initiator;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the joining peer for whom this callback was raised.
		/// </summary>
		public PeerClient JoinedPeer
		{
			get
			{
				return this._JoinedPeer;
			}
		}

		/// <summary>
		/// Gets whether the local peer is the link initiator.
		/// </summary>
		public bool Initiator
		{
			get
			{
				return this._Initiator;
			}
		}

		#endregion

		#region Constructors
		#endregion
	}
}
