using System;
using VALMEBEX.IceLink.Sdp;
using VALMEBEX.IceLink.Sdp.Rtp;

namespace VALMEBEX.IceLink
{
    ///<summary>
    /// An ICE connection.
    ///</summary>
    public abstract partial class ConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> : Dynamic, IConnection<TConnection, TStream, TAudioStream, TVideoStream, TDataStream>
        where TConnection : ConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
        where TStream : StreamBase
        where TAudioStream : TStream, IAudioStream
        where TVideoStream : TStream, IVideoStream
        where TDataStream : TStream, IDataStream<TDataChannel>
        where TDataChannel : IDataChannel<TDataChannel>
    {
        /// <summary>
        /// The lock shared by this connection.
        /// </summary>
        protected internal object ConnectionLock;

        /// <summary>
        /// Gets this connection as its concrete type.
        /// </summary>
        protected abstract TConnection Instance { get; }

        /// <summary>
        /// Closes this connection.
        /// </summary>
        public abstract bool Close();

        /// <summary>
        /// Creates a new connection.
        /// </summary>
        public ConnectionBase(object sharedLock)
        {
            // The shared lock must be set before anything else, since the BundlePolicy setter and
            // SetState lock on it and would throw on a null lock.
            ConnectionLock = sharedLock;
            LegacyTimeout = true;
            // The tie-breaker is a fresh random ID per connection, independent of Id, so two peers
            // are unlikely to hold equal values.
            TieBreaker = Utility.GenerateId();
            // Timeout is in milliseconds: 30000 is 30 seconds for ICE gathering, and 15000 below
            // is 15 seconds before a stream is treated as dead.
            Timeout = 30000;
            DeadStreamTimeout = 15000;
            IceGatherPolicy = IceGatherPolicy.All;
            // Setting through the property, not the field, also keeps UseTrickleIce in step with
            // the policy (true for FullTrickle).
            TrickleIcePolicy = TrickleIcePolicy.FullTrickle;
            _StateMachine = new ConnectionStateMachine();
            // The base class subscribes itself first, so the DTLS roles are captured before
            // handlers added later by the application run.
            OnStateChange += ConnectionBaseOnStateChange;
        }

        /// <summary>
        /// On reaching Connected, this records the setup roles that the two sides actually agreed
        /// on. A later answer that comes back as actpass during renegotiation is then rewritten to
        /// match them in UpdateRemoteDescriptionDtlsRole.
        /// </summary>
        private void ConnectionBaseOnStateChange(TConnection connection)
        {
            // Roles are saved only on Connected, so a connection that never connects never
            // rewrites a remote answer's setup.
            if (State == ConnectionState.Connected)
            {
                SaveDtlsSRole(LocalDescription, true);
                SaveDtlsSRole(RemoteDescription, false);
            }
        }

        //
        // ID
        //

        private string _Id = Utility.GenerateId();

        /// <summary>
        /// Gets the unique identifier for this connection.
        ///</summary>
        public string Id
        {
            get
            {
                return _Id;
            }
        }

        ///<summary>
        /// Gets the connection-wide local canonical name.
        ///</summary>
        [Obsolete("Use MediaStream.LocalCanonicalName instead.")]
        public string CanonicalName
        {
            get
            {
                return GetConnectionWideCanonicalName();
            }
        }
        /// <summary>
        /// The first audio or video stream found wins, whichever comes first in Streams, so video
        /// is returned if it precedes audio. Falls back to the connection Id when there are no
        /// media streams.
        /// </summary>
        protected internal string GetConnectionWideCanonicalName()
        {
            foreach (var stream in Streams)
            {
                if (stream.Type == StreamType.Audio)
                {
                    // Return the first audio stream.
                    return (stream as MediaStreamBase).LocalCanonicalName;
                }
                else if (stream.Type == StreamType.Video)
                {
                    // No audio, so return the first video stream.
                    return (stream as MediaStreamBase).LocalCanonicalName;
                }
            }
            // With only data streams, or none at all, the connection Id stands in as the canonical
            // name.
            return Id;
        }

        private string _ExternalId;

        ///<summary>
        /// Gets and sets an externally-defined identifier.
        ///</summary>
        public string ExternalId
        {
            get
            {
                return _ExternalId;
            }
            set
            {
                var oldExternalId = _ExternalId;
                // The event fires only on a real change, so setting the same value twice raises
                // nothing. Handlers receive the old value, while the new one is read from
                // ExternalId.
                if (oldExternalId != value)
                {
                    _ExternalId = value;
                    if (OnExternalIdChange != null)
                    {
                        // Exceptions thrown by application handlers are logged and swallowed so
                        // that they cannot abort the assignment, which has already taken effect.
                        try
                        {
                            OnExternalIdChange(Id, oldExternalId);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(String.Format("Exception occurred while raising external ID change to the application code for connection {0}.", Id), ex);
                        }
                    }
                }
            }
        }
        public event Action2<string, string> OnExternalIdChange;

        ///<summary>
        /// Gets and sets the tie-breaker value for this connection.
        ///</summary>
        public string TieBreaker
        {
            get;
            set;
        }

        private BundlePolicy _BundlePolicy = BundlePolicy.MaxCompatibility;

        ///<summary>
        /// Gets and sets the bundling policy for this connection. The
        /// default behaviour is <c>MaxCompatibility</c>, however, <c>MaxPerformance</c>
        /// will provide better performance if both peers are known to be
        /// native clients that support bundling.
        ///</summary>
        public BundlePolicy BundlePolicy
        {
            get
            {
                return _BundlePolicy;
            }
            set
            {
                // The lock keeps the stored policy and the one pushed to UpdateBundlePolicy from
                // diverging under concurrent sets.
                lock (ConnectionLock)
                {
                    // Balanced is rejected before assignment, so the previous policy stays in
                    // force when the setter throws.
                    if (value == BundlePolicy.Balanced)
                    {
                        throw new Exception("Balanced stream bundling is currently not supported.");
                    }
                    _BundlePolicy = value;
                    UpdateBundlePolicy(value);
                }
            }
        }

        /// <summary>
        /// Updates the bundling policy.
        /// </summary>
        protected internal virtual void UpdateBundlePolicy(BundlePolicy policy)
        {
        }

        ///<summary>
        /// Gets and sets whether to use a single connection-wide
        /// timeout (the legacy behaviour) or per-stream timeouts
        /// for this connection.
        ///</summary>
        public bool LegacyTimeout
        {
            get;
            set;
        }

        ///<summary>
        /// Gets and sets the ICE gather timeout in milliseconds for this connection.
        ///</summary>
        public int Timeout
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the DTLS and ICE dead stream timeout in milliseconds for this connection.
        ///</summary>
        public int DeadStreamTimeout
        {
            get;
            set;
        }

        ///<summary>
        /// Gets and sets the strategy to use when gathering network addresses for connection candidates.
        ///</summary>
        public IceGatherPolicy IceGatherPolicy
        {
            get;
            set;
        }

        ///<summary>
        /// Gets the current ICE connection state.
        ///</summary>
        public abstract IceConnectionState IceConnectionState { get; protected set; }

        ///<summary>
        /// Gets the current gathering state.
        ///</summary>
        public abstract IceGatheringState GatheringState { get; protected set; }

        private Promise<object> _Connected = new Promise<object>();

        ///<summary>
        /// Gets the future result fired when this connection has successfully connected.
        ///</summary>
        public Future<object> Connected
        {
            get
            {
                return _Connected;
            }
        }

        private Promise<object> _Closed = new Promise<object>();

        ///<summary>
        /// Gets the future result fired when this connection closes (either by user or network action).
        ///</summary>
        public Future<object> Closed
        {
            get
            {
                return _Closed;
            }
        }

        private Promise<object> _Failed = new Promise<object>();

        ///<summary>
        /// Gets the future result fired when this connection fails.
        ///</summary>
        public Future<object> Failed
        {
            get
            {
                return _Failed;
            }
        }

        ///<summary>
        /// Gets any error that has been captured by this connection.
        ///</summary>
        public Error Error
        {
            get;
            set;
        }

        ///<summary>
        /// Gets whether or not this connection is terminating.
        ///</summary>
        public bool IsTerminating
        {
            get
            {
                // Closing/Failing and Closed/Failed are disjoint, so at most one of IsTerminating
                // and IsTerminated is true at a time.
                return State == ConnectionState.Closing || State == ConnectionState.Failing;
            }
        }

        ///<summary>
        /// Gets whether or not this connection is terminated.
        ///</summary>
        public bool IsTerminated
        {
            get
            {
                return State == ConnectionState.Closed || State == ConnectionState.Failed;
            }
        }

        ///<summary>
        /// Gets whether or not this connection is terminating or terminated.
        ///</summary>
        public bool IsTerminatingOrTerminated
        {
            get
            {
                return IsTerminating || IsTerminated;
            }
        }

        private void LogInvalidStateTransition(ConnectionState state)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug(String.Format("Connection {0} state is currently {1}. Cannot transition to {2}.", Id, State.ToString().ToLower(), state.ToString().ToLower()));
            }
        }

        private ConnectionStateMachine _StateMachine;

        ///<summary>
        /// Gets the current connection state.
        ///</summary>
        public ConnectionState State
        {
            get
            {
                return _StateMachine.State;
            }
        }

        internal bool SetState(ConnectionState state)
        {
            return SetState(state, null);
        }

        /// <summary>
        /// Returns true only when the state machine accepted the transition. Every side effect
        /// (error capture, logging, events, stream updates) happens only in that case.
        /// </summary>
        internal virtual bool SetState(ConnectionState state, Error error)
        {
            var connected = false;

            lock (ConnectionLock)
            {
                // Require an error if transitioning to Failing state.
                if (state == ConnectionState.Failing && error == null)
                {
                    throw new Exception("Transitioning to the failing state requires an error.");
                }

                // Require no error if transitioning to a state other than Failing.
                if (state != ConnectionState.Failing && error != null)
                {
                    throw new Exception("An error can only be specified when transitioning to the failing state.");
                }

                // Verify it's a valid transition.
                if (!_StateMachine.Transition(state))
                {
                    // Repeating the current state, or asking to close a connection that has
                    // already closed or failed, returns false without logging. Any other rejected
                    // transition is logged at debug level.
                    if (state == State || (state == ConnectionState.Closing && (State == ConnectionState.Closed || State == ConnectionState.Failed)))
                    {
                        // Ignore. This is okay, because it really has no effect.
                        // Ignore when state is same since this state transition is
                        // idempotent, including for Closing when in Closed or Failed
                    }
                    else
                    {
                        // Invalid transition
                        LogInvalidStateTransition(state);
                    }
                    return false;
                }

                // Update error
                if (error != null)
                {
                    Error = error;
                }

                var id = Id;
                var externalId = ExternalId;
                if (externalId != null)
                {
                    id = String.Format("{0} (external ID {1})", id, externalId);
                }

                // This reads the state after Transition has succeeded, so it is true exactly when
                // we have just entered Connecting. The cached candidates are flushed for that case
                // below.
                connected = State == ConnectionState.Connecting;

                // Log
                if (Log.IsInfoEnabled)
                {
                    if (State == ConnectionState.Connecting)
                    {
                        // LastStateMillis is the time spent in the previous state, so entering
                        // Connecting reports the signalling time and entering Connected reports
                        // the connectivity-check time.
                        Log.Info(String.Format("Connection {0} took {1}ms to initialize (offer/answer signalling).", Id, _StateMachine.LastStateMillis));
                    }
                    else if (State == ConnectionState.Connected)
                    {
                        Log.Info(String.Format("Connection {0} took {1}ms to connect (connectivity checks and secure key exchange).", Id, _StateMachine.LastStateMillis));
                    }

                    var errorDescription = (string)null;
                    if (error != null)
                    {
                        errorDescription = error.GetDescription();
                    }
                    if (errorDescription == null)
                    {
                        Log.Info(String.Format("Setting connection {0} state to {1}.", id, State.ToString().ToLower()));
                    }
                    else
                    {
                        Log.Info(String.Format("Setting connection {0} state to {1}. Error: {2}", id, State.ToString().ToLower(), errorDescription));
                    }
                }

                // Raise state change.
                RaiseStateChange();
                // Streams are moved to the state matching the connection only after the
                // application has seen the connection change.
                ProcessStateChange();
            }

            // Yield to the application code manually after "connecting" is done.
            if (connected)
            {
                RaiseCachedCandidates();
            }

            return true; // No more state machine calls from here! (concurrency)
        }

        private void RaiseStateChange()
        {
            if (State == ConnectionState.Connected)
            {
                ManagedThread.Dispatch(() =>
                {
                    RaiseConnected();
                });
            }
            else if (State == ConnectionState.Closed)
            {
                ManagedThread.Dispatch(() =>
                {
                    RaiseTerminated(false);
                });
            }
            else if (State == ConnectionState.Failed)
            {
                ManagedThread.Dispatch(() =>
                {
                    RaiseTerminated(true);
                });
            }

            if (OnStateChange != null)
            {
                try
                {
                    OnStateChange(Instance);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising state change to the application code for connection {0}.", Id), ex);
                }
            }
        }

        private void RaiseConnected()
        {
            // Each future is settled at most once. The Pending checks make repeated terminal
            // notifications harmless.
            if (_Connected.State == FutureState.Pending)
            {
                _Connected.Resolve(null);
            }
        }

        private void RaiseTerminated(bool failed)
        {
            // On failure, Connected and Closed are rejected with the captured error's exception
            // and Failed resolves. On a clean close, Closed resolves and the other two are
            // rejected.
            if (failed)
            {
                if (_Connected.State == FutureState.Pending)
                {
                    // Error was set in SetState on the way into Failing, which must precede
                    // Failed, so it is expected to be non-null here.
                    _Connected.Reject(Error.Exception);
                }
                if (_Closed.State == FutureState.Pending)
                {
                    _Closed.Reject(Error.Exception);
                }
                if (_Failed.State == FutureState.Pending)
                {
                    _Failed.Resolve(null);
                }
            }
            else
            {
                if (_Connected.State == FutureState.Pending)
                {
                    _Connected.Reject(new Exception("Connection closed."));
                }
                if (_Failed.State == FutureState.Pending)
                {
                    _Failed.Reject(new Exception("Connection closed."));
                }
                if (_Closed.State == FutureState.Pending)
                {
                    _Closed.Resolve(null);
                }
            }
        }

        protected virtual void ProcessStateChange()
        {
            // The Streams check protects against a subclass whose stream list is not yet available
            // during early transitions.
            if (Streams != null)
            {
                foreach (var stream in Streams)
                {
                    // Each connection state maps one to one onto the stream state of the same
                    // name. New has no stream counterpart and is left alone.
                    if (State == ConnectionState.Initializing)
                    {
                        stream.SetState(StreamState.Initializing);
                    }
                    else if (State == ConnectionState.Connecting)
                    {
                        stream.SetState(StreamState.Connecting);
                    }
                    else if (State == ConnectionState.Connected)
                    {
                        stream.SetState(StreamState.Connected);
                    }
                    else if (State == ConnectionState.Closing)
                    {
                        stream.SetState(StreamState.Closing);
                    }
                    else if (State == ConnectionState.Closed)
                    {
                        stream.SetState(StreamState.Closed);
                    }
                    else if (State == ConnectionState.Failing)
                    {
                        stream.SetState(StreamState.Failing);
                    }
                    else if (State == ConnectionState.Failed)
                    {
                        stream.SetState(StreamState.Failed);
                    }
                }
            }
        }

        ///<summary>
        /// Fired by the application code when the ICE connection state changes.
        ///</summary>
        public event Action1<TConnection> OnIceConnectionStateChange;

        ///<summary>
        /// Fired by the application code when the connection is now
        /// checking for available network candidates and/or listening
        /// for connection requests.
        ///</summary>
        public event Action1<TConnection> OnGatheringStateChange;

        ///<summary>
        /// Fired by the application code when the local description is available.
        ///</summary>
        public event Action2<TConnection, SessionDescription> OnLocalDescription;

        ///<summary>
        /// Fired by the application code when the remote description is available.
        ///</summary>
        public event Action2<TConnection, SessionDescription> OnRemoteDescription;

        ///<summary>
        /// Fired by the application code when a local candidate is available.
        ///</summary>
        public event Action2<TConnection, Candidate> OnLocalCandidate;

        ///<summary>
        /// Fired by the application code when a remote candidate is available.
        ///</summary>
        public event Action2<TConnection, Candidate> OnRemoteCandidate;

        ///<summary>
        /// Fired by the application code when the connection state changes.
        ///</summary>
        public event Action1<TConnection> OnStateChange;

        protected void RaiseGatheringStateChange(TConnection connection)
        {
            if (OnGatheringStateChange != null)
            {
                try
                {
                    OnGatheringStateChange(connection);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising gathering state change to the application code for connection {0}.", Id), ex);
                }
            }
        }

        protected void RaiseIceConnectionStateChange(TConnection connection)
        {
            if (OnIceConnectionStateChange != null)
            {
                try
                {
                    OnIceConnectionStateChange(connection);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising ICE connection state change to the application code for connection {0}.", Id), ex);
                }
            }
        }

        private void RaiseLocalDescription(SessionDescription localDescription)
        {
            if (OnLocalDescription != null)
            {
                try
                {
                    OnLocalDescription(Instance, localDescription);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising local description to the application code for connection {0}.", Id), ex);
                }
            }
        }

        private void RaiseRemoteDescription(SessionDescription remoteDescription)
        {
            if (OnRemoteDescription != null)
            {
                try
                {
                    OnRemoteDescription(Instance, remoteDescription);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising remote description to the application code for connection {0}.", Id), ex);
                }
            }
        }

        protected virtual void RaiseLocalCandidate(Candidate localCandidate)
        {
            // Already dispatched candidates are not raised again, but they are still logged below.
            if (OnLocalCandidate != null && !localCandidate.Dispatched)
            {
                try
                {
                    OnLocalCandidate(Instance, localCandidate);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising local candidate to the application code for connection {0}.", Id), ex);
                }
            }
            if (localCandidate.RelayProtocol == ProtocolType.Tcp)
            {
                // The format places Id as argument 2 and the attribute as argument 1, so the
                // stream index, the candidate line and then the connection appear in that order.
                Log.Info(String.Format("Local candidate for stream {0} (over TCP) for connection {2}:\n{1}", localCandidate.SdpMediaIndex.ToString(), localCandidate.SdpCandidateAttribute.ToString(), Id));
            }
            else if (localCandidate.RelayProtocol == ProtocolType.Tls)
            {
                Log.Info(String.Format("Local candidate for stream {0} (over TLS) for connection {2}:\n{1}", localCandidate.SdpMediaIndex.ToString(), localCandidate.SdpCandidateAttribute.ToString(), Id));
            }
            else
            {
                Log.Info(String.Format("Local candidate for stream {0} for connection {2}:\n{1}", localCandidate.SdpMediaIndex.ToString(), localCandidate.SdpCandidateAttribute.ToString(), Id));
            }
        }

        private void RaiseRemoteCandidate(Candidate remoteCandidate)
        {
            if (OnRemoteCandidate != null)
            {
                try
                {
                    OnRemoteCandidate(Instance, remoteCandidate);
                }
                catch (Exception ex)
                {
                    Log.Error(String.Format("Exception occurred while raising remote candidate to the application code for connection {0}.", Id), ex);
                }
            }
            Log.Info(String.Format("Remote candidate for stream {0} for connection {2}:\n{1}", remoteCandidate.SdpMediaIndex.ToString(), remoteCandidate.SdpCandidateAttribute.ToString(), Id));
        }
    }
}
