using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Provides core connection handling, including the creation of offers and answers, gathering of (local) Interactive Connectivity Establishment (ICE) candidates, and the reception of (remote) ICE candidates.
	/// </summary>
	/// <typeparam name="TConnection">The connection type.</typeparam>
	/// <typeparam name="TStream">The stream type.</typeparam>
	public abstract class ConnectionBase<TConnection, TStream> : Dynamic, IConnection<TConnection, TStream>
		where TConnection : ConnectionBase<TConnection, TStream>
		where TStream : StreamBase
	{
		#region Properties

		//this is literally only here because we want to expose IConnection http://stackoverflow.com/questions/4538217/interface-covariance
		public abstract Future<ConnectionStats> GetStats();

		/// <summary>
		/// Gets or sets the connection identifier. This must be unique for this connection across the entire network.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Gets the internal identifier. This only needs to be unique within the current process.
		/// </summary>
		internal string InternalId { get; private set; }

		/// <summary>
		/// Gets the tie breaker value.
		/// </summary>
		public string TieBreaker { get; private set; }

		/// <summary>
		/// Gets or sets the Interactive Connectivity Establishment (ICE) connection timeout in milliseconds.
		/// </summary>
		public int Timeout { get; set; }

		/// <summary>
		/// Gets or sets the dead stream timeout in milliseconds. Upon negotiation, if a new remote description contains an empty port ("0" for non-BUNDLE, or all streams are "0" for BUNDLE), the associated stream will time out after this many milliseconds. This allows a stream to be reused by a different stream for renegotiation, i.e. a stream can be "removed" in a renegotiation by just setting its port to "0" in the description. During renegotiation, although only the set of streams in the new local description will remain active, the old description with the "0" ports have to be applied to the stack in order to provide direction to the ICE layer, therefore <see cref="P:VALMEBEX.IceLink.ConnectionBase`2.DeadStreamTimeout" /> needs to be set low enough that streams that are being reused for active media have a reasonable chance of becoming connected before this timeout is reached.
		/// </summary>
		public int DeadStreamTimeout { get; set; }

		/// <summary>
		/// Gets or sets the policy of gathering Interactive Connectivity Establishment (ICE) candidates from local network interfaces when generating/accepting an offer/answer.
		/// </summary>
		public IceGatherPolicy IceGatherPolicy { get; set; }

		/// <summary>
		/// Gets the last error for the connection.
		/// </summary>
		public Error Error { get; protected set; }

		/// <summary>
		/// True for Closing, Closed, Failing and Failed. AddRemoteCandidate uses it to stop passing
		/// candidates on once the connection is shutting down or has failed.
		/// </summary>
		internal bool IsInTerminatingOrTerminatedState
		{
			// Reads State without taking ConnectionLock.
			get { return this.State == ConnectionState.Closed || this.State == ConnectionState.Closing || this.State == ConnectionState.Failed || this.State == ConnectionState.Failing; }
		}

		/// <summary>
		/// Written only by the State setter, under ConnectionLock.
		/// </summary>
		ConnectionState _State;
		/// <summary>
		/// Gets or sets the state of the connection.
		/// </summary>
		public virtual ConnectionState State
		{
			get
			{
				return _State;
			}
			// Every transition happens under ConnectionLock, and asking for the current state does
			// nothing. Closing and Closed are refused while Failing or Failed, so a failure is
			// never overwritten by a close. Closed always passes through Closing first. Failed
			// passes through Failing first unless the state is already Closing or Failing.
			// Listeners therefore see both events in order.
			protected set
			{
				// Set inside the lock but acted on only after the lock is released.
				var shouldRaiseCachedCandidates = false;
				lock (ConnectionLock)
				{
					if (_State != value)
					{
						if (value == ConnectionState.Closed || value == ConnectionState.Closing)
						{
							// Failure wins over close: once Failing or Failed, the connection
							// never reports Closing or Closed.
							if (_State == ConnectionState.Failing || _State == ConnectionState.Failed)
							{
								var stateStr = _State == ConnectionState.Failing ? "Failing" : "Failed";
								Log.Debug(string.Format("Connection {0} is currently in the {1} state. Will not transition to {2} state.", this.Id, stateStr, value.ToString()));
								return;
							}
						}
						if (value == ConnectionState.Closed)
						{
							// Example: from Connected, a Close gives two OnStateChange calls,
							// first Closing and then Closed.
							if (_State != ConnectionState.Closing)
							{
								Log.Info(string.Format("Setting Connection state to Closing for Connection {0}.", this.Id, value.ToString()));
								_State = ConnectionState.Closing;
								RaiseStateChange();
							}
						}
						else if (value == ConnectionState.Failed)
						{
							// From Closing, a failure skips Failing and goes straight to Failed.
							if (_State != ConnectionState.Closing && _State != ConnectionState.Failing)
							{
								// An error already set is kept. Only a connection failing without
								// a recorded reason gets the generic internal error.
								if (this.Error == null)
								{
									this.Error = new Error(ErrorCode.ConnectionInternalError, new Exception("Connection is failing."));
								}
								Log.Info(string.Format("Setting Connection state to Failing for Connection {0}.", this.Id, value.ToString()));
								_State = ConnectionState.Failing;
								RaiseStateChange();
							}
						}
						else if (value == ConnectionState.Connecting)
						{
							//have to raise this after the lock to prevent deadlock with recv thread from ice transport, since ice start is called here
							shouldRaiseCachedCandidates = true;
						}
						// ProcessStateChange runs after the event handlers and still under
						// ConnectionLock, so no other transition can interleave with derived
						// handling of the new state.
						Log.Info(string.Format("Setting Connection state to {1} for Connection {0}.", this.Id, value.ToString()));
						_State = value;
						RaiseStateChange();
						ProcessStateChange();
					}
				}
				// Connecting is the first state in which early remote candidates may be applied,
				// so they are replayed here once the lock is free.
				if (shouldRaiseCachedCandidates)
				{
					//this must remain outside the lock above to prevent a deadlock with the recv thread from the ice transport
					RaiseCachedCandidates();
				}
			}
		}

		private void RaiseStateChange()
		{
			// Copying the delegate first means a handler removed on another thread cannot turn the
			// null check into a null call.
			var handler = OnStateChange;
			if (handler != null)
			{
				handler(this.Instance);
			}
		}

		/// <summary>
		/// Remote candidates queued while New or Initializing are applied in arrival order, then
		/// cached local candidates are sent. The list is emptied so no candidate is applied twice.
		/// </summary>
		internal void RaiseCachedCandidates()
		{
			RemoteCandidatePromise[] promises;
			lock (EarlyRemoteCandidatePromises)
			{
				promises = EarlyRemoteCandidatePromises.ToArray();
				EarlyRemoteCandidatePromises.Clear();
			}
			foreach (var promise in promises)
			{
				AddRemoteCandidatePromise(promise);
			}

			DoSendCachedLocalCandidates();
		}

		#endregion

		#region Events

		/// <summary>
		/// Triggered when connection gathering state changes.
		/// </summary>
		public event Action1<TConnection> OnGatheringStateChange = null;

		/// <summary>
		/// Triggered when a new local session description is available.
		/// </summary>
		public event Action2<TConnection, SessionDescription> OnLocalDescription = null;

		/// <summary>
		/// Triggered when a new remote session description is available.
		/// </summary>
		public event Action2<TConnection, SessionDescription> OnRemoteDescription = null;

		/// <summary>
		/// Triggered when a new local Interactive Connectivity Establishment (ICE) candidate is available.
		/// </summary>
		public event Action2<TConnection, Candidate> OnLocalCandidate = null;

		/// <summary>
		/// Triggered when a new remote Interactive Connectivity Establishment (ICE) candidate is available.
		/// </summary>
		public event Action2<TConnection, Candidate> OnRemoteCandidate = null;

		/// <summary>
		/// Triggered when connection state changes.
		/// </summary>
		public event Action1<TConnection> OnStateChange = null;

		///<summary>
        ///Triggered when connection signalling state changes.
        ///</summary>
        public event Action1<TConnection> OnSignallingStateChange = null;

		/// <summary>
		/// Raises the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnGatheringStateChange" /> event.
		/// </summary>
		/// <param name="connection">The connection.</param>
		protected void RaiseGatheringStateChange(TConnection connection)
		{
			if (OnGatheringStateChange != null)
			{
				OnGatheringStateChange(connection);
			}
		}

		/// <summary>
		/// Raises the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnLocalDescription" /> event.
		/// </summary>
		private void RaiseLocalDescription(SessionDescription localDescription)
		{
			if (OnLocalDescription != null)
			{
				OnLocalDescription(this.Instance, localDescription);
			}
		}

		/// <summary>
		/// Raises the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnRemoteDescription" /> event.
		/// </summary>
		private void RaiseRemoteDescription(SessionDescription remoteDescription)
		{
			if (OnRemoteDescription != null)
			{
				OnRemoteDescription(this.Instance, remoteDescription);
			}
		}

		/// <summary>
		/// Raises the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnLocalCandidate" /> event.
		/// </summary>
		/// <param name="localCandidate">The local candidate.</param>
		protected void RaiseLocalCandidate(Candidate localCandidate)
		{
			if (OnLocalCandidate != null)
			{
				// A candidate already marked as dispatched is not raised again, but it is still
				// logged below.
				if (!localCandidate.Dispatched)
				{
					OnLocalCandidate(this.Instance, localCandidate);
				}
			}

			if (localCandidate.TurnTransportProtocol == ProtocolType.Tcp)
			{
				Log.Debug(string.Format("Local candidate for stream {0} (over TCP):\n{1}", localCandidate.SdpMediaIndex.ToString(), localCandidate.SdpCandidateAttribute.ToString()));
			}
			else
			{
				Log.Debug(string.Format("Local candidate for stream {0}:\n{1}", localCandidate.SdpMediaIndex.ToString(), localCandidate.SdpCandidateAttribute.ToString()));
			}
		}

		/// <summary>
		/// Raises the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnRemoteCandidate" /> event.
		/// </summary>
		private void RaiseRemoteCandidate(Candidate remoteCandidate)
		{
			if (OnRemoteCandidate != null)
			{
				OnRemoteCandidate(this.Instance, remoteCandidate);
			}
			Log.Debug(string.Format("Remote candidate for stream {0}:\n{1}", remoteCandidate.SdpMediaIndex.ToString(), remoteCandidate.SdpCandidateAttribute.ToString()));
		}

		#endregion

		#region Fields

		/// <summary>
		/// Supplied by the constructor and possibly shared with other objects. State, signalling
		/// state and description processing all lock on it.
		/// </summary>
		protected internal object ConnectionLock;

		private IceServerCollection _IceServers = new IceServerCollection();
		private bool _UseTrickleIce = true;
		private TrickleIcePolicy _TrickleIcePolicy = TrickleIcePolicy.FullTrickle;

		//collect remote candidates here if we received them before the connection is connecting
		private List<RemoteCandidatePromise> EarlyRemoteCandidatePromises = new List<RemoteCandidatePromise>();

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ConnectionBase{TConnection, TStream}" /> class.
		/// </summary>
		public ConnectionBase(object sharedLock)
		{
			// Must be assigned before InitializeBase, because the State assignment there locks on
			// it.
			ConnectionLock = sharedLock;

			InitializeBase();
		}

		private void InitializeBase()
		{
			// Each identifier is a new GUID written as 32 hex digits with the dashes removed.
			this.Id = Guid.NewGuid().ToString().Replace("-", "");
			this.InternalId = Guid.NewGuid().ToString().Replace("-", "");
			this.TieBreaker = Guid.NewGuid().ToString().Replace("-", "");
			// This goes through the State setter, so ProcessStateChange runs here, before any
			// derived constructor body has run. No OnStateChange handler can be attached yet.
			this.State = ConnectionState.New;
			// Defaults: a 30 s ICE timeout and a 15 s dead stream timeout.
			this.Timeout = 30 * 1000;
			this.DeadStreamTimeout = 15 * 1000;
			this.IceGatherPolicy = IceGatherPolicy.All;
			// Assigning through the property also sets UseTrickleIce to true.
			this.TrickleIcePolicy = TrickleIcePolicy.FullTrickle;
		}

		#endregion

		#region Methods

		#region Servers

		/// <summary>
		/// Gets or sets the list of Interactive Connectivity Establishment (ICE) servers to use.
		/// </summary>
		public IceServer[] IceServers
		{
			get
			{
				return _IceServers.Values;
			}
			set
			{
				_IceServers.Replace(value);
			}
		}

		/// <summary>
		/// Gets or sets the Interactive Connectivity Establishment (ICE) server to use. If the server list contains more than one ICE server, "getting" will return the first ICE server.
		/// </summary>
		public IceServer IceServer
		{
			get
			{
				return _IceServers.Value;
			}
			set
			{
				_IceServers.Value = value;
			}
		}

		/// <summary>
		/// Adds an Interactive Connectivity Establishment (ICE) server for the connection.
		/// </summary>
		/// <param name="iceServer">The Interactive Connectivity Establishment (ICE) server.</param>
		public void AddIceServer(IceServer iceServer)
		{
			_IceServers.Add(iceServer);
		}

		/// <summary>
		/// Removes an Interactive Connectivity Establishment (ICE) server for the connection.
		/// </summary>
		/// <param name="iceServer">The Interactive Connectivity Establishment (ICE) server.</param>
		public void RemoveIceServer(IceServer iceServer)
		{
			_IceServers.Remove(iceServer);
		}

		/// <summary>
		/// Adds multiple Interactive Connectivity Establishment (ICE) servers for the connection.
		/// </summary>
		/// <param name="iceServers">The Interactive Connectivity Establishment (ICE) servers.</param>
		public void AddIceServers(IceServer[] iceServers)
		{
			_IceServers.AddMany(iceServers);
		}

		/// <summary>
		/// Removes multiple Interactive Connectivity Establishment (ICE) servers for the connection.
		/// </summary>
		/// <param name="iceServers">The Interactive Connectivity Establishment (ICE) servers.</param>
		public void RemoveIceServers(IceServer[] iceServers) 
		{
			_IceServers.RemoveMany(iceServers);
		}

		#endregion

		#region Signalling

		internal bool UseTrickleIce 
		{
			get
			{
				return _UseTrickleIce;
			}
			set
			{
				_UseTrickleIce = value;
			}
		}

		/// <summary>
		/// Gets or sets the trickle ICE policy of the connection.
		/// </summary>
		public TrickleIcePolicy TrickleIcePolicy
		{
			get
			{
				return _TrickleIcePolicy;
			}
			set
			{
				_TrickleIcePolicy = value;

				// NotSupported and HalfTrickle both start with trickle off. Under HalfTrickle,
				// ProcessDescription may turn it on after a remote description. Any other value
				// leaves UseTrickleIce as it was.
				if (value == TrickleIcePolicy.FullTrickle)
				{
					UseTrickleIce = true;
				}
				else if (value == TrickleIcePolicy.NotSupported)
				{
					UseTrickleIce = false;
				}
				else if (value == TrickleIcePolicy.HalfTrickle)
				{
					UseTrickleIce = false;
				}
			}
		}

		/// <summary>
		/// Creates an offer to reach out to a remote connection. Once available, the session description may be obtained from the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnLocalDescription" /> event.
		/// </summary>
		public Future<SessionDescription> CreateOffer()
		{
			var promise = new Promise<SessionDescription>();
			
			// Exceptions thrown by the implementation become rejections, so callers only ever see
			// failures through the returned future.
			try
			{
				DoCreateOffer(promise);
			}
			catch (Exception cex)
			{
				promise.Reject(cex);
			}

			return promise;
		}

		/// <summary>
		/// Creates an answer in response to a previously-received remote offer. Once available, the session description may be obtained from the <see cref="E:VALMEBEX.IceLink.ConnectionBase`2.OnLocalDescription" /> event.
		/// </summary>
		public Future<SessionDescription> CreateAnswer()
		{
			var promise = new Promise<SessionDescription>();

			try
			{
				DoCreateAnswer(promise);
			}
			catch (Exception cex)
			{
				promise.Reject(cex);
			}

			return promise;
		}

		/// <summary>
		/// Adds a remote Interactive Connectivity Establishment (ICE) candidate to the connection.
		/// </summary>
		/// <param name="remoteCandidate">The remote candidate.</param>
		public Future<Candidate> AddRemoteCandidate(Candidate remoteCandidate)
		{
			var remoteCandidatePromise = new RemoteCandidatePromise(remoteCandidate);

			// Candidates can arrive through signalling before the connection starts connecting.
			// They are held here and replayed by RaiseCachedCandidates.
			if (State == ConnectionState.New || State == ConnectionState.Initializing)
			{
				var applyNow = false;
				lock (EarlyRemoteCandidatePromises)
				{
					//keep early remote candidates for the connection when it is in the new or initializing states
					EarlyRemoteCandidatePromises.Add(remoteCandidatePromise);
					
					//if the connection has transitioned to connecting (or beyond) while we were adding this early candidate, then raise the promise for the candidate now
					if (State != ConnectionState.New && State != ConnectionState.Initializing)
					{
						EarlyRemoteCandidatePromises.Remove(remoteCandidatePromise);
						applyNow = true;
					}
				}
				if (applyNow)
				{
					AddRemoteCandidatePromise(remoteCandidatePromise);
				}
			}
			else
			{
				// In Closing, Closed, Failing or Failed the candidate is not passed on, and this
				// method leaves the returned promise unsettled.
				if (!IsInTerminatingOrTerminatedState)
				{
					AddRemoteCandidatePromise(remoteCandidatePromise);
				}
			}

			return remoteCandidatePromise;
		}

		private void AddRemoteCandidatePromise(RemoteCandidatePromise remoteCandidatePromise)
		{
			try
			{
				// Listeners hear about the candidate before it is applied. A throwing handler
				// rejects the promise, and the candidate is then never applied.
				RaiseRemoteCandidate(remoteCandidatePromise.RemoteCandidate);
				DoAddRemoteCandidate(remoteCandidatePromise, remoteCandidatePromise.RemoteCandidate);
			}
			catch (Exception cex)
			{
				remoteCandidatePromise.Reject(cex);
			}
		}

		/// <summary>
		/// Applies a local session description (after creating a local offer/answer, or after manual editing).
		/// </summary>
		/// <param name="localDescription">The local session description.</param>
		public Future<SessionDescription> SetLocalDescription(SessionDescription localDescription)
		{
			var promise = new Promise<SessionDescription>();

			try
			{
				// OnLocalDescription fires before the description is applied, so it also fires for
				// a description that is then rejected.
				RaiseLocalDescription(localDescription);
				DoSetLocalDescription(promise, localDescription);

				Log.Debug(string.Format("Local session description ({0}):\n{1}", localDescription.Type.ToString().ToLower(), localDescription.SdpMessage.ToString().Replace("\r\n", "\n")));
			} 
			catch (Exception cex) 
			{
				promise.Reject (cex);
			}

			return promise;
		}

		/// <summary>
		/// Applies a remote session description (after receiving an the offer or answer from a remote client via a signalling channel, or after manual editing).
		/// </summary>
		/// <param name="remoteDescription">The remote session description.</param>
		public Future<SessionDescription> SetRemoteDescription(SessionDescription remoteDescription)
		{
			var promise = new Promise<SessionDescription>();
			
			try
			{
				// Raised before verification, so listeners also see descriptions that are rejected
				// below.
				RaiseRemoteDescription(remoteDescription);

				if (VerifySessionIdAndVersion(promise, remoteDescription))
				{
					DoSetRemoteDescription(promise, remoteDescription);

					Log.Debug(string.Format("Remote session description ({0}):\n{1}", remoteDescription.Type.ToString().ToLower(), remoteDescription.SdpMessage.ToString().Replace("\r\n", "\n")));
				}
			} 
			catch (Exception cex) 
			{
				promise.Reject (cex);
			}

			return promise;
		}

		private bool VerifySessionIdAndVersion(Promise<SessionDescription> promise, SessionDescription remoteDescription)
		{
			// The first remote description is accepted without checks. After that, the session id
			// must stay the same and the session version must strictly increase. Example: with
			// version 2 applied, a new version 2 is rejected and version 3 is accepted.
			if (this.RemoteDescription != null)
			{
				var currentRemoteDescriptionSessionId = this.RemoteDescription.SessionId;
				var newRemoteDescriptionSessionId = remoteDescription.SessionId;
				var currentRemoteDescriptionSessionVersion = this.RemoteDescription.SessionVersion;
				var newRemoteDescriptionSessionVersion = remoteDescription.SessionVersion;

				if (currentRemoteDescriptionSessionId != newRemoteDescriptionSessionId)
				{
					promise.Reject(new Exception(string.Format("Received new remote description with session id {0} and session version {1}, but current remote description has id {2} and version {3}. Cannot set remote description.", newRemoteDescriptionSessionId.ToString(), newRemoteDescriptionSessionVersion.ToString(), currentRemoteDescriptionSessionId.ToString(), currentRemoteDescriptionSessionVersion.ToString())));
					return false;
				}
				else if (currentRemoteDescriptionSessionVersion >= newRemoteDescriptionSessionVersion)
				{
					promise.Reject(new Exception(string.Format("Received new remote description with session id {0} and session version {1}, but current remote description has id {2} and version {3}. Cannot set remote description.", newRemoteDescriptionSessionId.ToString(), newRemoteDescriptionSessionVersion.ToString(), currentRemoteDescriptionSessionId.ToString(), currentRemoteDescriptionSessionVersion.ToString())));
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Gets the local session description.
		/// </summary>
		public abstract SessionDescription LocalDescription { get; }

		/// <summary>
		/// Gets the remote session description.
		/// </summary>
		public abstract SessionDescription RemoteDescription { get; }

		#endregion

		public SignallingState SignallingState 
		{
			get
			{
                // Reads and writes both take ConnectionLock.
                lock (ConnectionLock) {
				    return _SignallingState;
				}
			}
			protected set
			{
                lock (ConnectionLock) {
					if (_SignallingState != value) 
					{
						_SignallingState = value;

						// Raised while ConnectionLock is held, so handlers run inside the lock.
						if (this.OnSignallingStateChange != null) 
						{
							this.OnSignallingStateChange (Instance);
						}
					}
                }
			}
		}
		private SignallingState _SignallingState;

		#endregion

		#region Primitive

		/// <summary>
		/// Gets the connection instance.
		/// </summary>
		protected abstract TConnection Instance { get; }

		/// <summary>
		/// Gets the streams managed by the connection.
		/// </summary>
		public abstract TStream[] Streams { get; }

		/// <summary>
		/// Gets or sets the gathering state of the connection.
		/// </summary>
		public abstract IceGatheringState GatheringState { get; protected set; }

		/// <summary>
		/// Closes the connection.
		/// </summary>
		public abstract void Close();

		/// <summary>
		/// Creates an offer.
		/// </summary>
		protected abstract bool DoCreateOffer(Promise<SessionDescription> promise);

		/// <summary>
		/// Creates an answer.
		/// </summary>
		protected abstract void DoCreateAnswer(Promise<SessionDescription> promise);

		/// <summary>
		/// Adds a remote Interactive Connectivity Establishment (ICE) candidate to the connection.
		/// </summary>
		/// <param name="remoteCandidate">The remote candidate.</param>
		protected abstract void DoAddRemoteCandidate(Promise<Candidate> promise, Candidate remoteCandidate);

		/// <summary>
		/// Applies a local session description.
		/// </summary>
		protected abstract void DoSetLocalDescription(Promise<SessionDescription> promise, SessionDescription localDescription);

		/// <summary>
		/// Applies a remote session description.
		/// </summary>
		protected abstract void DoSetRemoteDescription(Promise<SessionDescription> promise, SessionDescription remoteDescription);

		/// <summary>
		/// The generic event handler for all state changes.
		/// </summary>
		internal abstract void ProcessStateChange();

		/// <summary>
		/// Sends the cached local candidates.
		/// </summary>
		protected abstract void DoSendCachedLocalCandidates();

		/// <summary>
		/// Processes a stream for a media description.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="sdpMediaDescription">The media description.</param>
		/// <param name="sdpMediaIndex">The index of the media description.</param>
		/// <param name="isLocalDescription">If false, the description is remote.</param>
		/// <param name="isRenegotiation">If true, renegotiation is enabled.</param>
		/// <returns>The error (if any).</returns>
		protected abstract Error ProcessSdpMediaDescription(TStream stream, VALMEBEX.IceLink.Sdp.MediaDescription sdpMediaDescription, int sdpMediaIndex, bool isLocalDescription, bool isRenegotiation);

		/// <summary>
		/// Checks run in this order and return the first failure: missing SDP, no local streams, no
		/// media descriptions, a count mismatch, then per stream a type mismatch or a stream error.
		/// Streams and media descriptions are paired by index, so stream 0 must match media
		/// description 0. Returns null on success.
		/// </summary>
		protected Error ProcessDescription(SessionDescription description, bool isLocalDescription)
		{
            lock (ConnectionLock) {
				var sdpMessage = description.SdpMessage;
				if (sdpMessage == null)
				{
					return new Error(ErrorCode.LocalDescriptionError, new Exception(string.Format("{0} session description is empty.", isLocalDescription ? "Local" : "Remote")));
				}
				
				var streams = this.Streams;
				if (streams == null || streams.Length == 0)
				{
					return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception("At least one local stream is required for the connection to conduct signalling exchange."));
				}
				
				var mediaDescriptions = sdpMessage.MediaDescriptions;
				if (mediaDescriptions == null || mediaDescriptions.Length == 0)
				{
					return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception("At least one media description is required for the connection to conduct signalling exchange."));
				}
				
				var streamCount = streams.Length;
				var mediaDescriptionCount = mediaDescriptions.Length;
				if (streamCount != mediaDescriptionCount)
				{
					return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(string.Format("There is a mismatch between the number of local streams ({0}) and the number of media descriptions ({1}).", streamCount.ToString(), mediaDescriptionCount.ToString())));
				}
				
				bool remoteSupportsTrickleIceForAllStreams = true;
				bool remoteSupportsTrickleIce = false;
				for (int a = 0; a < streams.Length; a++)
				{
					var stream = streams[a];
					var sdpMediaDescription = mediaDescriptions[a];
					
					var convertedStreamType = VALMEBEX.IceLink.Sdp.MediaType.ToStreamType(sdpMediaDescription.Media.MediaType);
					if (stream.Type != convertedStreamType)
					{
						return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(string.Format("There is a media type mismatch between the local stream at index {0} ({1}) and the media description at index {0} ({2}).", a.ToString(), stream.Type.ToString(), convertedStreamType.ToString())));
					}
					
					//allow stream subclasses to process this sdp media description in its own way
					var mediaDescriptionError = this.ProcessSdpMediaDescription(stream, sdpMediaDescription, a, isLocalDescription, description.Renegotiation);
					if (mediaDescriptionError != null)
					{
						return mediaDescriptionError;
					}
					
					var streamDescriptionError = stream.ProcessSdpMediaDescription(sdpMessage, sdpMediaDescription, isLocalDescription, description.IsOffer, description.Renegotiation);
					if (streamDescriptionError != null)
					{
						return streamDescriptionError;
					}
					
					// Overwritten on every pass, so it ends up holding only the last stream's
					// value. The all-streams flag is the one used below.
					remoteSupportsTrickleIce = stream.RemoteSupportsTrickleIce;
					// A single stream without trickle support makes the flag false for the whole
					// connection.
					remoteSupportsTrickleIceForAllStreams &= remoteSupportsTrickleIce;
				}

				// Only a remote description under HalfTrickle changes UseTrickleIce. Local
				// descriptions and the other policies leave it alone.
				if (!isLocalDescription && this.TrickleIcePolicy == TrickleIcePolicy.HalfTrickle)
				{
					Log.Debug(string.Format("Peer supports Trickle-Ice. Trickle Ice will be enabled in all subsequent communications with the peer for the lifetime of connection {0}.", this.Id));
					this.UseTrickleIce = remoteSupportsTrickleIceForAllStreams;
				}

				return null;
			}
		}

		#endregion
	}
}
