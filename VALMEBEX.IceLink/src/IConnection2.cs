namespace VALMEBEX.IceLink
{
	/// <summary>
	/// IceLink connection interface.
	/// </summary>
	public partial interface IConnection<TConnection, TStream>
	{
		#region Properties

		/// <summary>
		/// Gets or sets the Interactive Connectivity Establishment (ICE) server to use. If the server list contains more than one ICE server, "getting" will return the first ICE server.
		/// </summary>
		IceServer IceServer
		{
			// ConnectionBase returns the first server of its list when several are set.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the list of Interactive Connectivity Establishment (ICE) servers to use.
		/// </summary>
		IceServer[] IceServers
		{
			get;
			// ConnectionBase replaces the whole list with the given array rather than adding to
			// it. Use AddIceServer or AddIceServers to keep existing entries.
			set;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Adds an Interactive Connectivity Establishment (ICE) server for the connection.
		/// </summary>
		/// <param name="iceServer">The Interactive Connectivity Establishment (ICE) server.</param>
		void AddIceServer(IceServer iceServer);

		/// <summary>
		/// Removes an Interactive Connectivity Establishment (ICE) server for the connection.
		/// </summary>
		/// <param name="iceServer">The Interactive Connectivity Establishment (ICE) server.</param>
		void RemoveIceServer(IceServer iceServer);

		/// <summary>
		/// Adds multiple Interactive Connectivity Establishment (ICE) servers for the connection.
		/// </summary>
		/// <param name="iceServers">The Interactive Connectivity Establishment (ICE) servers.</param>
		void AddIceServers(IceServer[] iceServers);

		/// <summary>
		/// Removes multiple Interactive Connectivity Establishment (ICE) servers for the connection.
		/// </summary>
		/// <param name="iceServers">The Interactive Connectivity Establishment (ICE) servers.</param>
		void RemoveIceServers(IceServer[] iceServers);

		#endregion

		#region Streams

		/// <summary>
		/// Gets the streams managed by the connection.
		/// </summary>
		TStream[] Streams { get; }

		#endregion

		#region State

		/// <summary>
		/// Gets the gathering state of the connection.
		/// </summary>
		IceGatheringState GatheringState 
		{
			// Read-only here. ConnectionBase adds a protected setter, so only the connection
			// itself changes the gathering state.
			get;
		}

		/// <summary>
		/// Creates an offer to reach out to a remote connection.
		/// </summary>
		Future<SessionDescription> CreateOffer ();

		/// <summary>
		/// Creates an answer in response to a previously-received remote offer.
		/// </summary>
		Future<SessionDescription> CreateAnswer ();

		/// <summary>
		/// Adds a remote Interactive Connectivity Establishment (ICE) candidate to the connection.
		/// </summary>
		/// <param name="remoteCandidate">The remote candidate.</param>
		Future<Candidate> AddRemoteCandidate (Candidate remoteCandidate);

		/// <summary>
		/// Gets the local session description, if available.
		/// </summary>
		SessionDescription LocalDescription 
		{
			// Abstract in ConnectionBase, so each connection type decides what it returns before
			// any local description has been applied.
			get;
		}

		/// <summary>
		/// Applies a local session description (after creating a local offer/answer, or after manual editing).
		/// </summary>
		/// <param name="localDescription">The local session description.</param>
		Future<SessionDescription> SetLocalDescription (SessionDescription localDescription);

		/// <summary>
		/// Gets the remote session description, if available.
		/// </summary>
		SessionDescription RemoteDescription 
		{
			// ConnectionBase treats null here as meaning no remote description has been applied
			// yet. In that case it accepts any first remote description without checking its
			// session id or version. Later descriptions must keep the same session id and raise
			// the version.
			get;
		}

		/// <summary>
		/// Applies a remote session description (after receiving an the offer or answer from a remote client via a signalling channel, or after manual editing).
		/// </summary>
		/// <param name="remoteDescription">The remote session description.</param>
		Future<SessionDescription> SetRemoteDescription (SessionDescription remoteDescription);

		/// <summary>
		/// Closes the connection.
		/// </summary>
		void Close ();

		#endregion
	}
}
