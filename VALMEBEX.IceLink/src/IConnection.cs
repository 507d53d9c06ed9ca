namespace VALMEBEX.IceLink
{
	/// <summary>
	/// IceLink connection interface.
	/// </summary>
	public partial interface IConnection<TConnection, TStream> 
	{
		#region Properties

		/// <summary>
		/// Gets or sets the connection identifier.
		/// </summary>
		string Id { get; set; }

		/// <summary>
		/// Gets the tie breaker value.
		/// </summary>
		string TieBreaker { get; }

		/// <summary>
		/// Gets or sets the Interactive Connectivity Establishment (ICE) connection timeout in milliseconds.
		/// </summary>
		int Timeout { get; set; }

		/// <summary>
		/// Gets or sets the dead stream timeout in milliseconds.
		/// </summary>
		int DeadStreamTimeout { get; set; }

		/// <summary>
		/// Gets or sets the policy of gathering Interactive Connectivity Establishment (ICE) candidates from local network interfaces when generating/accepting an offer/answer.
		/// </summary>
		IceGatherPolicy IceGatherPolicy { get; set; }

		/// <summary>
		/// Gets or sets the trickle ICE policy of the connection.
		/// </summary>
		TrickleIcePolicy TrickleIcePolicy { get; set; }

		/// <summary>
		/// Gets the last error for the connection.
		/// </summary>
		Error Error { get; }

		/// <summary>
		/// Gets the connection state.
		/// </summary>
		ConnectionState State { get; }

		/// <summary>
		/// Gets the connection signalling state.
		/// </summary>
		SignallingState SignallingState { get; }

		#endregion

		#region Methods

		/// <summary>
		/// Statistics arrive through a future rather than directly. ConnectionBase declares this
		/// method abstract, so each connection type supplies its own statistics. Declaring it on
		/// the interface lets callers that hold only an IConnection still request stats without
		/// knowing the concrete connection type.
		/// </summary>
		Future<ConnectionStats> GetStats();

		#endregion

		#region Events

		/// <summary>
		/// Triggered when connection gathering state changes.
		/// </summary>
		event Action1<TConnection> OnGatheringStateChange;

		/// <summary>
		/// Triggered when a new local session description is available.
		/// </summary>
		event Action2<TConnection, SessionDescription> OnLocalDescription;

		/// <summary>
		/// Triggered when a new remote session description is available.
		/// </summary>
		event Action2<TConnection, SessionDescription> OnRemoteDescription;

		/// <summary>
		/// Triggered when a new local Interactive Connectivity Establishment (ICE) candidate is available.
		/// </summary>
		event Action2<TConnection, Candidate> OnLocalCandidate;

		/// <summary>
		/// Triggered when a new remote Interactive Connectivity Establishment (ICE) candidate is available.
		/// </summary>
		event Action2<TConnection, Candidate> OnRemoteCandidate;

		/// <summary>
		/// Triggered when connection state changes.
		/// </summary>
		event Action1<TConnection> OnStateChange;

        /// <summary>
        /// Triggered when connection signalling state changes.
        /// </summary>
        event Action1<TConnection> OnSignallingStateChange;

		#endregion
	}
}
