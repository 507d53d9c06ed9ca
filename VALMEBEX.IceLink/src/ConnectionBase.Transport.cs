using VALMEBEX.IceLink.Sdp;
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    public abstract partial class ConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
    {
        ///<summary>
        /// Gets the statistics of this connection.
        ///</summary>
        public abstract Future<ConnectionStats> GetStats();

        ///<summary>
        /// Gets the streams within this connection.
        ///</summary>
        public abstract TStream[] Streams { get; }

        ///<summary>
        /// Gets the audio streams within this connection.
        ///</summary>
        public abstract TAudioStream[] AudioStreams { get; }

        ///<summary>
        /// Gets the video streams within this connection.
        ///</summary>
        public abstract TVideoStream[] VideoStreams { get; }

        ///<summary>
        /// Gets the data streams within this connection.
        ///</summary>
        public abstract TDataStream[] DataStreams { get; }

        ///<summary>
        /// Gets and sets the session description processing logic.
        ///</summary>
        internal abstract SessionDescriptionManagerBase<TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> SessionDescriptionManager { get; set; }

        ///<summary>
        /// Manually specified ICE servers. RELAY candidates may be retrieved from ICE servers.
        ///</summary>
        public IceServer[] IceServers
        {
            // All ICE server access goes through the collection, so IceServer, IceServers and
            // Add/Remove act on the same set. Assigning the array replaces the whole set.
            get { return _IceServers.Values; }
            set { _IceServers.Replace(value); }
        }
        private IceServerCollection _IceServers = new IceServerCollection();

        /// <summary>
        /// Manually specified ICE server. RELAY candidates may be retrieved from an ICE server.
        /// </summary>
	    public IceServer IceServer
	    {
            get { return _IceServers.Value; }
            set { _IceServers.Value = value; }
        }

        ///<summary>
        /// Adds an ICE server to this connection.
        ///</summary>
        public void AddIceServer(IceServer iceServer)
        {
            _IceServers.Add(iceServer);
        }

        ///<summary>
        /// Removes an ICE server from this connection.
        ///</summary>
        public void RemoveIceServer(IceServer iceServer)
        {
            _IceServers.Remove(iceServer);
        }

        ///<summary>
        /// Adds an array of ICE servers to this connection.
        ///</summary>
        public void AddIceServers(IceServer[] iceServers)
        {
            _IceServers.AddMany(iceServers);
        }

        ///<summary>
        /// Removes an array of ICE servers from this connection.
        ///</summary>
        public void RemoveIceServers(IceServer[] iceServers)
        {
            _IceServers.RemoveMany(iceServers);
        }

        /// <summary>
        /// Registers media streams with the session description processing logic.
        /// </summary>
        protected internal void RegisterStreamWithSessionDescriptionManager(TStream stream)
        {
            SessionDescriptionManager.AddStream(stream);
        }

        /// <summary>
        /// Unregisters media streams with the session description processing logic.
        /// </summary>
        protected internal void UnregisterStreamWithSessionDescriptionManager(TStream stream)
        {
            SessionDescriptionManager.RemoveStream(stream);
        }

        /// <summary>
        /// Gets a specific stream.
        /// </summary>
        public TStream Stream
        {
            get
            {
                var streams = Streams;
                if (streams == null || streams.Length == 0)
                {
                    return default(TStream);
                }
                // Returns the first stream, or the default (null for reference types) when there
                // are none. The audio, video and data accessors below follow the same rule.
                return streams[0];
            }
        }

        /// <summary>
        /// Gets whether or not the connection has audio.
        /// </summary>
        public bool HasAudio
        {
            get
            {
                // HasAudio, HasVideo and HasData compare against null, so they depend on the
                // stream type arguments being reference types.
                return AudioStream != null;
            }
        }

        /// <summary>
        /// Gets whether or not the connection has video.
        /// </summary>
        public bool HasVideo
        {
            get
            {
                return VideoStream != null;
            }
        }

        /// <summary>
        /// Gets whether or not the connection has data.
        /// </summary>
        public bool HasData
        {
            get
            {
                return DataStream != null;
            }
        }

        /// <summary>
        /// Gets the AudioStream within this connection.
        /// If multiple audio streams exist, it returns the first one.
        /// </summary>
        public TAudioStream AudioStream
        {
            get
            {
                var audioStreams = AudioStreams;
                if (audioStreams == null || audioStreams.Length == 0)
                {
                    return default(TAudioStream);
                }
                return audioStreams[0];
            }
        }

        /// <summary>
        /// Gets the VideoStream within this connection.
        /// If multiple video streams exist, it returns the first one.
        /// </summary>
        public TVideoStream VideoStream
        {
            get
            {
                var videoStreams = VideoStreams;
                if (videoStreams == null || videoStreams.Length == 0)
                {
                    return default(TVideoStream);
                }
                return videoStreams[0];
            }
        }

        /// <summary>
        /// Gets the DataStream within this connection.
        /// If multiple data streams exist, it returns the first one.
        /// </summary>
        public TDataStream DataStream
        {
            get
            {
                var dataStreams = DataStreams;
                if (dataStreams == null || dataStreams.Length == 0)
                {
                    return default(TDataStream);
                }
                return dataStreams[0];
            }
        }

        private bool _UseTrickleIce = true;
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
        private TrickleIcePolicy _TrickleIcePolicy = TrickleIcePolicy.FullTrickle;
        /// <summary>
        /// The policy decides only the initial value of UseTrickleIce. Under HalfTrickle it begins
        /// false and is switched on by DoProcessDescription once the peer's description shows
        /// trickle support.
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
                if (value == TrickleIcePolicy.FullTrickle)
                {
                    // Full Trickle Mode - Allways Use Trickle ICE
                    UseTrickleIce = true;
                }
                else if (value == TrickleIcePolicy.NotSupported)
                {
                    // SDP Mode - Allways User SDP ICE
                    UseTrickleIce = false;
                }
                else if (value == TrickleIcePolicy.HalfTrickle)
                {
                    // Half Trickle Mode - Detect and use what works
                    UseTrickleIce = false;
                }
            }
        }

        protected abstract void DoSendCachedLocalCandidates();

        ///<summary>
        /// Generates an offer SDP.
        ///</summary>
        public Future<SessionDescription> CreateOffer()
        {
            var promise = new Promise<SessionDescription>();
            CreateOfferWrapper(promise);
            return promise;
        }

        /// <summary>
        /// DoCreateOffer's outcome is bridged through an inner promise and settled asynchronously
        /// on the outer one. Synchronous throws also reject the outer promise rather than escaping
        /// to the caller.
        /// </summary>
        private void CreateOfferWrapper(Promise<SessionDescription> asyncPromise)
        {
            try
            {
                var promise = new Promise<SessionDescription>();
                DoCreateOffer(promise);
                promise.Then((sd) =>
                {
                    asyncPromise.ResolveAsync(sd);
                }, (ex) =>
                {
                    asyncPromise.RejectAsync(ex);
                });
            }
            catch (Exception ex)
            {
                asyncPromise.RejectAsync(ex);
            }
        }
        protected abstract bool DoCreateOffer(Promise<SessionDescription> promise);

        ///<summary>
        /// Generates an answer SDP.
        ///</summary>
        public Future<SessionDescription> CreateAnswer()
        {
            var promise = new Promise<SessionDescription>();
            CreateAnswerWrapper(promise);
            return promise;
        }

        private void CreateAnswerWrapper(Promise<SessionDescription> asyncPromise)
        {
            try
            {
                var promise = new Promise<SessionDescription>();
                DoCreateAnswer(promise);
                promise.Then((sd) =>
                {
                    asyncPromise.ResolveAsync(sd);
                }, (ex) =>
                {
                    asyncPromise.RejectAsync(ex);
                });
            }
            catch (Exception ex)
            {
                asyncPromise.RejectAsync(ex);
            }
        }
        protected abstract void DoCreateAnswer(Promise<SessionDescription> promise);

        ///<summary>
        /// Receives remote candidates that have been sent from the remote signalling logic.
        ///</summary>
        public Future<Candidate> AddRemoteCandidate(Candidate remoteCandidate)
        {
            // always create the promise here so that we don't create
            // multiple promises for the same candidate
            var remoteCandidatePromise = new RemoteCandidatePromise(remoteCandidate);

            // if we're still initializing, stick it in a holding
            // spot until we get there so that we can preserve ordering
            if (State == ConnectionState.New || State == ConnectionState.Initializing)
            {
                var applyNow = false;
                lock (ConnectionLock)
                {
                    EarlyRemoteCandidatePromises.Add(remoteCandidatePromise);

                    // check to see if we initialized without raising the event
                    // since we locked and the underlying state may have changed,
                    // which is a very common situation with tests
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

            // if we're already terminated, then just drop it on the floor
            else if (!IsTerminatingOrTerminated)
            {
                AddRemoteCandidatePromise(remoteCandidatePromise);
            }

            return remoteCandidatePromise;
        }
        private List<RemoteCandidatePromise> EarlyRemoteCandidatePromises = new List<RemoteCandidatePromise>();

        //
        // Raises the cached remote candidates and local candidates in one place
        // so that outside of this point we are guaranteed to be in a non-terminated state.
        internal void RaiseCachedCandidates()
        {
            // Prior to raising events signal all remote candidates we have received that are in our queue
            RemoteCandidatePromise[] remoteCandidatePromises;
            lock (ConnectionLock)
            {
                remoteCandidatePromises = EarlyRemoteCandidatePromises.ToArray();
                EarlyRemoteCandidatePromises.Clear();
            }
            foreach (var remoteCandidatePromise in remoteCandidatePromises)
            {
                AddRemoteCandidatePromise(remoteCandidatePromise);
            }

            // Prior to raising events, signal any local candidates we have in our cache
            DoSendCachedLocalCandidates();
        }

        internal virtual void UpdateRemoteCandidateIndex(Candidate candidate)
        {
        }

        private void AddRemoteCandidatePromise(RemoteCandidatePromise remoteCandidatePromise)
        {
            try
            {
                var candidate = remoteCandidatePromise.RemoteCandidate;

                // Update candidate's index based on what's known at this time
                UpdateRemoteCandidateIndex(candidate);

                // raise event
                RaiseRemoteCandidate(remoteCandidatePromise.RemoteCandidate);

                // process candidate
                DoAddRemoteCandidate(remoteCandidatePromise, remoteCandidatePromise.RemoteCandidate);
            }
            catch (Exception ex)
            {
                remoteCandidatePromise.Reject(ex);
            }
        }

        protected abstract void DoAddRemoteCandidate(Promise<Candidate> promise, Candidate remoteCandidate);

        ///<summary>
        /// Sets the local description.
        ///</summary>
        public Future<SessionDescription> SetLocalDescription(SessionDescription localDescription)
        {
            var promise = new Promise<SessionDescription>();
            try
            {
                SetLocalDescriptionInternal(promise, localDescription);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
            return promise;
        }

        private void SetLocalDescriptionInternal(Promise<SessionDescription> promise, SessionDescription localDescription)
        {
            // The manager is updated and the application notified before the termination check. A
            // description set on a closing connection is therefore still recorded and raised, then
            // rejected.
            SessionDescriptionManager.UpdateLocalDescription(localDescription);
            RaiseLocalDescription(localDescription);

            Future<SessionDescription> innerFuture = null;

            lock (ConnectionLock)
            {
                if (IsTerminatingOrTerminated)
                {
                    throw new Exception(String.Format("Cannot set local description: connection is {0}.", State.ToString()));
                }
                innerFuture = DoSetLocalDescriptionInternal(localDescription);
            }

            // Simulcast is checked only after the subclass has applied the description. Rejecting
            // here sets Error, but the connection state is left unchanged.
            innerFuture.Then((ld) =>
            {
                try
                {
                    Log.Info(String.Format("Local session description ({0}) for connection {2}:\n{1}", ld.Type.ToString().ToLower(), ld.SdpMessage.ToString().Replace("\r\n", "\n"), Id));

                    // Check MediaDescriptions for simulcast and throw
                    var sdpMessage = ld.SdpMessage;
                    if (sdpMessage != null)
                    {
                        foreach (var mediaDescription in sdpMessage.MediaDescriptions)
                        {
                            var simulcastAttribute = mediaDescription.GetSimulcastAttribute();
                            if (simulcastAttribute != null)
                            {
                                if (simulcastAttribute.SendDescription != null)
                                {
                                    var ex = new Exception("Sending simulcast streams is not supported.");
                                    Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, ex);
                                    throw ex;
                                }
                                if (simulcastAttribute.ReceiveDescription != null)
                                {
                                    var ex = new Exception("Receiving simulcast streams is not supported.");
                                    Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, ex);
                                    throw ex;
                                }
                            }
                            // An SSRC group with the "SIM" semantics is simulcast too, so it is
                            // rejected even when there is no simulcast attribute.
                            var ssrcGroups = mediaDescription.GetSsrcGroupSsrcs("SIM");
                            if (ssrcGroups != null)
                            {
                                var ex = new Exception("Sending simulcast streams is not supported.");
                                Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, ex);
                                throw ex;
                            }
                        }
                    }

                    promise.Resolve(ld);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                }
            }, (ex) =>
            {
                promise.Reject(ex);
            });
        }

        private Future<SessionDescription> DoSetLocalDescriptionInternal(SessionDescription localDescription)
        {
            var promise = new Promise<SessionDescription>();
            DoSetLocalDescription(promise, localDescription);
            return promise;
        }

        protected abstract void DoSetLocalDescription(Promise<SessionDescription> promise, SessionDescription localDescription);

        /// <summary>
        /// Gets the local description.
        ///</summary>
        public abstract SessionDescription LocalDescription { get; }

        ///<summary>
        /// Sets the remote description.
        ///</summary>
        public Future<SessionDescription> SetRemoteDescription(SessionDescription remoteDescription)
        {
            var promise = new Promise<SessionDescription>();
            try
            {
                SetRemoteDescriptionInternal(promise, remoteDescription);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
            return promise;
        }

        private void SetRemoteDescriptionInternal(Promise<SessionDescription> promise, SessionDescription remoteDescription)
        {
            // Simulcast in the remote description is rejected before anything is raised or
            // applied. Its send and receive sides are read from the peer's point of view, so the
            // messages are swapped relative to the local check.
            var sdpMessage = remoteDescription.SdpMessage;
            if (sdpMessage != null)
            {
                foreach (var mediaDescription in sdpMessage.MediaDescriptions)
                {
                    var simulcastAttribute = mediaDescription.GetSimulcastAttribute();
                    if (simulcastAttribute != null)
                    {
                        if (simulcastAttribute.ReceiveDescription != null)
                        {
                            var ex = new Exception("Sending simulcast streams is not supported.");
                            Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, ex);
                            throw ex;
                        }
                        if (simulcastAttribute.SendDescription != null)
                        {
                            var ex = new Exception("Receiving simulcast streams is not supported.");
                            Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, ex);
                            throw ex;
                        }
                    }
                    var ssrcGroups = mediaDescription.GetSsrcGroupSsrcs("SIM");
                    if (ssrcGroups != null)
                    {
                        var ex = new Exception("Receiving simulcast streams is not supported.");
                        Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, ex);
                        throw ex;
                    }
                }
            }

            // A remote answer's actpass setup is rewritten before the application sees it and
            // before the subclass applies it, so both observe the resolved role.
            UpdateRemoteDescriptionDtlsRole(remoteDescription);
            RaiseRemoteDescription(remoteDescription);

            Future<SessionDescription> innerFuture = null;

            lock (ConnectionLock)
            {
                // The session check runs under the lock so that two concurrent remote descriptions
                // cannot both pass it. It runs before the termination check, so a stale
                // description is reported as such even while closing.
                VerifySessionIdAndVersion(remoteDescription);

                if (IsTerminatingOrTerminated)
                {
                    throw new Exception(String.Format("Cannot set remote description: connection is {0}.", State.ToString()));
                }
                innerFuture = DoSetRemoteDescriptionInternal(remoteDescription);
            }

            innerFuture.Then((rd) =>
            {
                Log.Info(String.Format("Remote session description ({0}) for connection {2}:\n{1}", rd.Type.ToString().ToLower(), rd.SdpMessage.ToString().Replace("\r\n", "\n"), Id));
                promise.Resolve(rd);
            }, (ex) =>
            {
                promise.Reject(ex);
            });
        }

        private string DtlsRole(SessionDescription sessionDescription)
        {
            // An empty string means no setup attribute was found, and it never equals
            // Setup.ActPass.
            var role = "";

            var sdpMessage = sessionDescription.SdpMessage;
            if (sdpMessage != null)
            {
                // Prefer session-level setup
                var setup = sdpMessage.GetSessionLevelSetupAttribute();
                if (setup == null)
                {
                    // Fall back to media(stream)-level setup
                    var mediaDescriptions = sdpMessage.MediaDescriptions;
                    if (mediaDescriptions.Length > 0)
                    {
                        // Only the first media section is consulted, which assumes all sections
                        // share one role.
                        setup = mediaDescriptions[0].SetupAttribute;
                    }
                }
                if (setup != null)
                {
                    role = setup.Setup;
                }
            }

            return role;
        }

        private void SaveDtlsSRole(SessionDescription sessionDescription, bool isLocalDescription)
        {
            if (sessionDescription != null && sessionDescription.SdpMessage != null)
            {
                var mediaDescriptions = sessionDescription.SdpMessage.MediaDescriptions;
                if (mediaDescriptions.Length >= 1)
                {
                    var setup = mediaDescriptions[0].SetupAttribute;
                    if (setup != null)
                    {
                        // A copy is stored so that later edits to the description's attribute,
                        // such as the rewrite in UpdateRemoteDescriptionDtlsRole, do not change
                        // the saved role.
                        var setupCopy = new SetupAttribute(setup.Setup);
                        if (isLocalDescription)
                        {
                            _LocalDTLSRole = setupCopy;
                        }
                        else
                        {
                            _RemoteDTLSRole = setupCopy;
                        }
                    }
                }
            }
        }

        private SetupAttribute _LocalDTLSRole = null;
        private SetupAttribute _RemoteDTLSRole = null;

        private void UpdateRemoteDescriptionDtlsRole(SessionDescription remoteDescription)
        {
            if (remoteDescription == null || remoteDescription.SdpMessage == null)
            {
                return;
            }

            // If the description is not an offer and has setup:actpass, we should asure ourselves that the setup is correct
            if (!remoteDescription.IsOffer && _LocalDTLSRole != null && _RemoteDTLSRole != null && DtlsRole(remoteDescription) == Setup.ActPass)
            {
                string newRemoteSetup = _RemoteDTLSRole.Setup;
                if (newRemoteSetup == Setup.ActPass)
                {
                    if (_LocalDTLSRole.Setup == Setup.Passive)
                    {
                        // Renegotiation keeps the DTLS client and server on the same sides, so the
                        // transport is not re-keyed with swapped roles.
                        newRemoteSetup = Setup.Active;
                    }
                    else
                    {
                        newRemoteSetup = Setup.Passive;
                    }
                }

                Sdp.Message sdpMessage = remoteDescription.SdpMessage;
                // Update Session Level Setup
                sdpMessage.UpdateSetupValue(newRemoteSetup);

                // Every media section gets its own new attribute, so no instance is shared between
                // sections.
                foreach (MediaDescription mediadescription in sdpMessage.MediaDescriptions)
                {
                    SetupAttribute setupAttribute = new SetupAttribute(newRemoteSetup);
                    mediadescription.SetupAttribute = setupAttribute;
                }
            }
        }


        private void VerifySessionIdAndVersion(SessionDescription remoteDescription)
        {
            // The first remote description is accepted as is. After that, the session id must
            // match and the version must be strictly higher, for example 3 after 2. Resending
            // version 2 is rejected.
            if (RemoteDescription != null)
            {
                var remoteSessionId = RemoteDescription.SessionId;
                var sessionId = remoteDescription.SessionId;
                var remoteSessionVersion = RemoteDescription.SessionVersion;
                var sessionVersion = remoteDescription.SessionVersion;
                if (remoteSessionId != sessionId)
                {
                    throw new Exception(String.Format("Received new remote description with session id {0} and session version {1}, but current remote description has id {2} and version {3}. Cannot set remote description.", sessionId.ToString(), sessionVersion.ToString(), remoteSessionId.ToString(), remoteSessionVersion.ToString()));
                }
                if (remoteSessionVersion >= sessionVersion)
                {
                    throw new Exception(String.Format("Received new remote description with session id {0} and session version {1}, but current remote description has id {2} and version {3}. Cannot set remote description.", sessionId.ToString(), sessionVersion.ToString(), remoteSessionId.ToString(), remoteSessionVersion.ToString()));
                }
            }
        }

        private Future<SessionDescription> DoSetRemoteDescriptionInternal(SessionDescription remoteDescription)
        {
            var promise = new Promise<SessionDescription>();
            DoSetRemoteDescription(promise, remoteDescription);
            return promise;
        }

        protected abstract void DoSetRemoteDescription(Promise<SessionDescription> promise, SessionDescription remoteDescription);

        ///<summary>
        /// Gets the remote description.
        ///</summary>
        public abstract SessionDescription RemoteDescription { get; }

        private SignallingState _SignallingState = SignallingState.New;

        ///<summary>
        /// Gets the current signalling state.
        ///</summary>
        public SignallingState SignallingState
        {
            get
            {
                return _SignallingState;
            }
            protected set
            {
                lock (ConnectionLock)
                {
                    // The event fires only on a change and runs under ConnectionLock. A handler
                    // exception is logged, and the state has already been updated by then.
                    if (_SignallingState != value)
                    {
                        _SignallingState = value;
                        if (OnSignallingStateChange != null)
                        {
                            try
                            {
                                OnSignallingStateChange(Instance);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(string.Format("Exception occurred while raising signalling state change to the application code for connection {0}.", Id), ex);
                                return;
                            }
                        }
                    }
                }
            }
        }

        public event Action1<TConnection> OnSignallingStateChange;

        protected Error ProcessDescription(SessionDescription description, bool isLocalDescription)
        {
            // Serialized with the other lock holders so that the manager and UseTrickleIce are
            // updated together.
            lock (ConnectionLock)
            {
                return DoProcessDescription(description, isLocalDescription);
            }
        }

        protected virtual Error DoProcessDescription(SessionDescription description, bool isLocalDescription)
        {
            var error = SessionDescriptionManager.ProcessDescription(description, isLocalDescription);
            if (error != null)
            {
                return error;
            }
            // Always send sdp until we receive from the peer that they support trickle ice - then enable it forever.
            if (isLocalDescription == false)
            {
                if (TrickleIcePolicy == TrickleIcePolicy.HalfTrickle)
                {
                    if (description.SdpMessage.SupportsTrickleIce)
                    {
                        Log.Debug(String.Format("Peer supports Trickle-Ice. Trickle Ice will be enabled in all subsequent communications with the peer for the lifetime of connection {0}.", Id));
                        this.UseTrickleIce = true;
                    }
                    else
                    {
                        this.UseTrickleIce = false;
                    }
                }
            }
            return null;
        }
    }
}
