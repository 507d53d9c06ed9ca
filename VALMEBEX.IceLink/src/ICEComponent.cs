/*
 * Builds and runs one ICE component. Local and remote candidates are paired as they arrive from
 * either side, and the new pairs go into the check list as Waiting. The callbacks that
 * SetCandidateCallbacks binds on each candidate are how check results come back here: valid pairs
 * go into the valid list, and the first nomination starts DTLS on its own thread. Once the
 * handshake ends, the exporter keys an Encryptor for RTP streams, or an ICESctpManager is opened
 * for data streams. Closed, PeerClosed and LastReceiveTicks are shared with the socket, DTLS and
 * dead-stream threads. CandidatesLock, DtlsLock and CloseLock each guard one group of steps.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// One component of a media stream (1 = RTP or SCTP, 2 = RTCP when not multiplexed). It holds
    /// the local and remote candidates, the check list and valid list, picks the active pair from
    /// the nominated valid pairs, and demultiplexes what arrives on its candidates: STUN to the
    /// media stream, DTLS to its DTLS client or server, SRTP and SRTCP through the Encryptor, and
    /// SCTP (inside DTLS) to its SCTP manager. After the link is up it watches for a dead stream.
    /// </summary>
    internal class ICEComponent
    {
        /// <summary>
        /// Local candidates, including peer-reflexive ones learned from checks, and remote
        /// candidates kept once per address and port. Both lists change only under CandidatesLock,
        /// and readers go through the Candidates copy.
        /// </summary>
        private List<ICECandidate> _Candidates = new List<ICECandidate>();
        private List<ICECandidate> _RemoteCandidates = new List<ICECandidate>();
        private object CandidatesLock = new object();

        /// <summary>
        /// Guards the DTLS settings below and DtlsStarted. DtlsStarted lets the first StartDtls
        /// call that gets past its checks build the client or server; later calls return at once.
        /// </summary>
        private object DtlsLock = new object();
        private bool DtlsStarted;
        private EncryptionRole DtlsEncryptionRole;
        /// <summary>
        /// Set by InitializeDtls and read by StartDtls when it builds the client or server and its
        /// SRTP profile list.
        /// </summary>
        private EncryptionMode[] DtlsEncryptionModes;
        private Certificate DtlsCertificate;
        private CipherSuite[] DtlsCipherSuites;
        private ProtocolVersion DtlsServerMinVersion;
        private ProtocolVersion DtlsServerMaxVersion;
        private ProtocolVersion DtlsClientVersion;
        /// <summary>
        /// StartDtls creates at most one of these two, chosen by DtlsEncryptionRole. Other code
        /// reads each field into a local and then uses whichever is not null.
        /// </summary>
        private DTLSClient DtlsClient;
        private DTLSServer DtlsServer;
        /// <summary>
        /// Stays null until a non-RTP handshake finishes, so SendSCTP fails and ProcessDtlsData
        /// drops data until then.
        /// </summary>
        private ICESctpManager SctpManager;

        /// <summary>
        /// Once set, ActiveCandidatePair returns this pair and stops ranking the valid list.
        /// </summary>
        private ICECandidatePair LockedCandidatePair;
        /// <summary>
        /// The candidate and the source address of the latest DTLS record. SendRaw uses them while
        /// no valid pair exists yet.
        /// </summary>
        private volatile ICECandidate ResponseCandidate;
        private volatile TransportAddress ResponseAddress;

        /// <summary>
        /// Closed is set under CloseLock but read without it on socket, DTLS and dead-stream
        /// threads, so it is volatile. PeerClosed blocks outgoing DTLS records and a second
        /// peer-close report.
        /// </summary>
        private volatile bool Closed;
        private volatile bool PeerClosed;
        private object CloseLock = new object();
        /// <summary>
        /// UTC ticks (100 ns) of the last STUN message or data received. DeadStreamLoop measures
        /// silence from this value.
        /// </summary>
        private long LastReceiveTicks = DateTime.UtcNow.Ticks;
        private ManagedThread DeadStreamThread;
        /// <summary>
        /// DeadStreamLoop waits on this between checks. Close pulses it so the loop sees Closed
        /// without waiting out the full interval.
        /// </summary>
        private ManagedCondition DeadStreamLock = new ManagedCondition();

        /// <summary>
        /// The receiver window advertised to the SCTP peer.
        /// </summary>
        private const long SctpAdvertisedReceiverWindow = 131072;

        /// <summary>
        /// DTLS and SCTP start Inactive. Role, credentials and the other properties are copied onto
        /// each candidate when the candidate is added, so set them first or call
        /// UpdateCandidateProps afterwards.
        /// </summary>
        public ICEComponent(int id)
        {
            Id = id;
            CheckList = new ICECheckList();
            ValidList = new ICEValidList();
            DtlsState = ICEDtlsHandshakeState.Inactive;
            SctpState = ICESctpInitializationState.Inactive;
        }

        #region Properties

        public int Id { get; private set; }

        /// <summary>
        /// Read when pair priorities are assigned and copied onto every candidate. InitializeDtls
        /// also sets it.
        /// </summary>
        internal ICEAgentRole Role { get; set; }

        internal bool UseDtls { get; set; }

        internal int MediaStreamIndex { get; set; }

        internal string Cname { get; set; }

        internal string Username { get; set; }

        internal string Password { get; set; }

        internal long TieBreaker { get; set; }

        internal bool DisableKeepAliveThread { get; set; }

        internal string SdpMediaType { get; set; }

        internal string DtlsLocalFingerprintAlgorithm { get; set; }

        internal string DtlsLocalFingerprint { get; set; }

        internal string DtlsRemoteFingerprintAlgorithm { get; set; }

        internal string DtlsRemoteFingerprint { get; set; }

        internal StreamProtocol Protocol { get; set; }

        internal string SctpProtocol { get; set; }

        /// <summary>
        /// Zero or less gives 1024 SCTP streams in each direction when the association is created.
        /// </summary>
        internal int SctpChannelCount { get; set; }

        internal int SctpPort { get; set; }

        internal long SctpMaxMessageSize { get; set; }

        internal bool SuppressPrivateCandidates { get; set; }

        internal bool SuppressPublicCandidates { get; set; }

        internal bool SuppressRelayCandidates { get; set; }

        /// <summary>
        /// Copied onto each pair this component creates.
        /// </summary>
        internal int KeepAliveInterval { get; set; }

        /// <summary>
        /// In milliseconds. Zero or less means SetCompleted never starts the dead-stream thread.
        /// </summary>
        internal int DeadStreamTimeout { get; set; }

        internal ICEMediaFormat[] MediaFormats { get; set; }

        public ICECheckList CheckList { get; private set; }

        public ICEValidList ValidList { get; private set; }

        public ICEDtlsHandshakeState DtlsState { get; private set; }

        public ICESctpInitializationState SctpState { get; private set; }

        /// <summary>
        /// Protects outgoing and checks incoming RTP and RTCP. Set by the media stream for SDES or
        /// null encryption, and here from the DTLS exporter for DTLS-SRTP.
        /// </summary>
        public Encryptor Encryptor { get; set; }

        /// <summary>
        /// Set by SetCompleted and never cleared here.
        /// </summary>
        public bool Completed { get; private set; }

        /// <summary>
        /// Each receive counter wraps modulo 2^32. For example, 4294967000 bytes plus a 1000-byte
        /// packet gives 704. Packets are counted before decryption, so packets that fail to decrypt
        /// are counted too.
        /// </summary>
        public long BytesReceivedRTP { get; private set; }

        public long BytesReceivedRTCP { get; private set; }

        public long PacketsReceivedRTP { get; private set; }

        public long PacketsReceivedRTCP { get; private set; }

        /// <summary>
        /// Returns a copy taken under CandidatesLock, so callers can iterate while other threads
        /// add candidates.
        /// </summary>
        public ICECandidate[] Candidates
        {
            get
            {
                lock (CandidatesLock)
                {
                    return _Candidates.ToArray();
                }
            }
        }

        /// <summary>
        /// The pair that carries data: the pair fixed by LockActiveCandidatePair, otherwise the best
        /// nominated valid pair, otherwise the best valid pair. Null until a check succeeds.
        /// </summary>
        public ICECandidatePair ActiveCandidatePair
        {
            // For example, a nominated pair with priority 10 beats a pair with priority 50 that is
            // not nominated. Of two nominated pairs, the higher priority wins. With equal priority
            // the earlier one in the list stays, because the test is strictly greater.
            get
            {
                // Read once, so the null test and the return use the same reference.
                ICECandidatePair lockedCandidatePair = LockedCandidatePair;
                if (lockedCandidatePair != null)
                {
                    return lockedCandidatePair;
                }
                ICECandidatePair best = null;
                foreach (ICECandidatePair candidatePair in ValidList.CandidatePairs)
                {
                    if (best == null
                        || (candidatePair.Nominated && !best.Nominated)
                        || (candidatePair.Nominated == best.Nominated && candidatePair.Priority > best.Priority))
                    {
                        best = candidatePair;
                    }
                }
                return best;
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// The owner sets these. Every call site here checks for null first, so any of them may be
        /// left unset.
        /// </summary>
        internal EmptyAction OnRelayFailure { get; set; }

        internal EmptyAction OnDeadComponent { get; set; }

        internal SingleAction<string> OnPeerClose { get; set; }

        internal Action4<STUNMessage, ICECandidate, TransportAddress, bool> OnSTUNRequest { get; set; }

        internal Action3<RTCPPacket[], ICECandidate, TransportAddress> OnRTCPPackets { get; set; }

        internal Action3<RTPPacket, ICECandidate, TransportAddress> OnRTPPacket { get; set; }

        internal DoubleAction<SCTPMessage, int> OnSCTPMessage { get; set; }

        internal SingleAction<EncryptionMode> OnDTLSEncryptionMode { get; set; }

        internal EmptyAction OnDTLSFinished { get; set; }

        internal EmptyAction OnSCTPFinished { get; set; }

        internal SingleAction<byte[]> OnDTLSRemoteCertificate { get; set; }

        #endregion

        #region Candidates

        /// <summary>
        /// Adds a gathered local candidate and pairs it with every known remote candidate.
        /// </summary>
        public void AddCandidate(ICECandidate candidate, ICEAgentRole role)
        {
            // Holding the same lock as AddRemoteCandidate means each local and remote pairing is
            // tried once, whichever side arrives first. A candidate added after Close is dropped.
            lock (CandidatesLock)
            {
                if (Closed)
                {
                    return;
                }
                candidate.Role = role;
                UpdateCandidateProps(candidate);
                SetCandidateCallbacks(candidate);
                // Stored before pairing, so FindMatchingLocalCandidate can already see it when
                // checks on its pairs succeed.
                _Candidates.Add(candidate);
                foreach (ICECandidate remoteCandidate in _RemoteCandidates)
                {
                    AddCandidatePair(candidate, remoteCandidate);
                }
            }
        }

        /// <summary>
        /// Adds a signalled remote candidate and pairs it with every local candidate.
        /// </summary>
        public void AddRemoteCandidate(ICECandidate remoteCandidate)
        {
            // A remote candidate whose IP and port are already known is ignored whole, so
            // signalling it twice creates no extra pairs.
            lock (CandidatesLock)
            {
                foreach (ICECandidate existingCandidate in _RemoteCandidates)
                {
                    if (existingCandidate.IPAddress == remoteCandidate.IPAddress && existingCandidate.Port == remoteCandidate.Port)
                    {
                        return;
                    }
                }
                _RemoteCandidates.Add(remoteCandidate);
                foreach (ICECandidate candidate in _Candidates)
                {
                    AddCandidatePair(candidate, remoteCandidate);
                }
            }
        }

        /// <summary>
        /// Checks are sent from host and relayed candidates only; a server-reflexive candidate
        /// shares its host's socket, so its checks would repeat the host's (RFC 5245 5.7.3).
        /// </summary>
        private void AddCandidatePair(ICECandidate localCandidate, ICECandidate remoteCandidate)
        {
            // Any candidate that is neither host nor relayed is dropped by the last branch. The
            // suppress flags can also drop host or relayed candidates.
            if (localCandidate is ICEUdpHostCandidate)
            {
                if (SuppressPrivateCandidates)
                {
                    return;
                }
            }
            else if (localCandidate is ICEUdpRelayedCandidate)
            {
                if (SuppressRelayCandidates)
                {
                    return;
                }
            }
            else
            {
                return;
            }
            // An unspecified address (the 0.0.0.0 of an m-line without candidates) cannot be reached.
            if (TransportAddress.IsAny(remoteCandidate.IPAddress) || LocalNetwork.GetAddressType(localCandidate.IPAddress) != LocalNetwork.GetAddressType(remoteCandidate.IPAddress))
            {
                return;
            }

            ICECandidatePair candidatePair = new ICECandidatePair(localCandidate, remoteCandidate);
            candidatePair.KeepAliveInterval = KeepAliveInterval;
            candidatePair.AssignPriority(Role);
            // If the check list already has a matching pair, that pair keeps its state and the new
            // one is discarded. New pairs start Waiting, which is the state the check thread takes
            // its next pair from.
            if (CheckList.FindMatchingCandidatePair(candidatePair) == null)
            {
                candidatePair.State = ICECandidatePairState.Waiting;
                CheckList.AddCandidatePair(candidatePair);
            }
        }

        /// <summary>
        /// Candidates keep the values copied when they were added. Call this after changing Role,
        /// credentials, TieBreaker or the keep-alive switch.
        /// </summary>
        public void UpdateCandidateProps()
        {
            foreach (ICECandidate candidate in Candidates)
            {
                UpdateCandidateProps(candidate);
            }
        }

        private void UpdateCandidateProps(ICECandidate candidate)
        {
            candidate.Role = Role;
            candidate.Cname = Cname;
            candidate.Username = Username;
            candidate.Password = Password;
            candidate.TieBreaker = TieBreaker;
            candidate.DisableKeepAliveThread = DisableKeepAliveThread;
        }

        /// <summary>
        /// Rebinds every candidate's callbacks to this component.
        /// </summary>
        public void SetCandidateCallbacks()
        {
            foreach (ICECandidate candidate in Candidates)
            {
                SetCandidateCallbacks(candidate);
            }
        }

        private void SetCandidateCallbacks(ICECandidate candidate)
        {
            // Each delegate routes a candidate event back to this component. The check thread uses
            // the two finders on a mapped address, and the two pair callbacks to report results.
            candidate.FindMatchingLocalCandidate = new DoubleFunction<string, int, ICECandidate>(FindMatchingLocalCandidate);
            candidate.FindMatchingCandidatePair = new SingleFunction<ICECandidatePair, ICECandidatePair>(CheckList.FindMatchingCandidatePair);
            candidate.OnValidPairFound = new SingleAction<ICECandidatePair>(ProcessValidPairFound);
            candidate.OnNominatedPairFound = new EmptyAction(ProcessNominatedPairFound);
            candidate.OnRelayFailure = new SingleAction<ICECandidatePair>(ProcessRelayFailure);
            candidate.OnSendRequest = new SingleAction<ICESendRequestArgs>(ProcessSendRequest);
            candidate.OnSendResponse = new SingleAction<ICESendResponseArgs>(ProcessSendResponse);
            candidate.OnSTUNRequest = new Action4<STUNMessage, ICECandidate, TransportAddress, bool>(ProcessSTUNRequest);
            candidate.OnSTUNResponse = new Action3<STUNMessage, ICECandidate, TransportAddress>(ProcessSTUNResponse);
            candidate.OnData = new Action3<byte[], ICECandidate, TransportAddress>(ProcessData);
            candidate.OnLearnedCandidate = new SingleAction<ICECandidate>(ProcessLearnedCandidate);
        }

        /// <summary>
        /// Searches the local candidates by exact IP and port, then the check list. A null result
        /// makes the check thread create a new peer-reflexive candidate.
        /// </summary>
        private ICECandidate FindMatchingLocalCandidate(string ipAddress, int port)
        {
            foreach (ICECandidate candidate in Candidates)
            {
                if (candidate.IPAddress == ipAddress && candidate.Port == port)
                {
                    return candidate;
                }
            }
            return CheckList.FindMatchingLocalCandidate(ipAddress, port);
        }

        /// <summary>
        /// A peer-reflexive local candidate learned from a check is kept for later matches. It is
        /// not signalled, since the peer already knows the address.
        /// </summary>
        private void ProcessLearnedCandidate(ICECandidate candidate)
        {
            // Added under the same lock as gathered candidates, but not paired with the remote
            // candidates. Any pair for it comes from the check that learned it.
            lock (CandidatesLock)
            {
                UpdateCandidateProps(candidate);
                SetCandidateCallbacks(candidate);
                _Candidates.Add(candidate);
            }
        }

        private void ProcessValidPairFound(ICECandidatePair candidatePair)
        {
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Valid candidate pair {0} found for {1} stream.", candidatePair.ToString(), SdpMediaType);
            }
            // Duplicates are found by reference, so one pair reported by several successful checks
            // is added to the valid list once.
            lock (CandidatesLock)
            {
                foreach (ICECandidatePair validPair in ValidList.CandidatePairs)
                {
                    if (validPair == candidatePair)
                    {
                        return;
                    }
                }
                ValidList.AddCandidatePair(candidatePair);
            }
        }

        /// <summary>
        /// The first nomination starts DTLS, so the handshake state is Running before the agent
        /// next checks whether it can conclude.
        /// </summary>
        private void ProcessNominatedPairFound()
        {
            // Each later nomination also calls StartDtls, which returns at once after the first
            // start.
            if (Log.IsDebugEnabled)
            {
                ICECandidatePair candidatePair = ActiveCandidatePair;
                Log.DebugFormat("Nominated candidate pair {0} for {1} stream.", (candidatePair == null) ? string.Empty : candidatePair.ToString(), SdpMediaType);
            }
            StartDtls();
        }

        private void ProcessRelayFailure(ICECandidatePair candidatePair)
        {
            // Compared by reference with the current active pair, so a relay failure on any other
            // pair is not reported.
            if (!Closed && candidatePair == ActiveCandidatePair && OnRelayFailure != null)
            {
                OnRelayFailure();
            }
        }

        /// <summary>
        /// The host candidate reports each datagram its broker sent; nothing more is needed here,
        /// but the candidate calls these without a null check.
        /// </summary>
        private void ProcessSendRequest(ICESendRequestArgs sendRequestArgs)
        {
        }

        private void ProcessSendResponse(ICESendResponseArgs sendResponseArgs)
        {
        }

        /// <summary>
        /// If no valid pair exists yet, this stores null and the getter keeps ranking the valid
        /// list.
        /// </summary>
        public void LockActiveCandidatePair()
        {
            LockedCandidatePair = ActiveCandidatePair;
        }

        /// <summary>
        /// Marks the component completed (the link is up, or down). Once up, a stream that receives
        /// nothing, not even keep-alives, for DeadStreamTimeout milliseconds is reported dead.
        /// </summary>
        public void SetCompleted()
        {
            // Set outside the lock. The thread starts only if the component is open, no
            // dead-stream thread exists, the timeout is positive and an active pair exists. The
            // receive time is reset, so silence before completion does not count.
            Completed = true;
            lock (CloseLock)
            {
                if (!Closed && DeadStreamThread == null && DeadStreamTimeout > 0 && ActiveCandidatePair != null)
                {
                    LastReceiveTicks = DateTime.UtcNow.Ticks;
                    DeadStreamThread = new ManagedThread(DeadStreamLoop);
                    DeadStreamThread.IsBackground = true;
                    DeadStreamThread.Start();
                }
            }
        }

        /// <summary>
        /// The loop ends after one report. DeadStreamThread stays set, so SetCompleted never starts
        /// a second thread.
        /// </summary>
        private void DeadStreamLoop(ManagedThread thread)
        {
            while (!Closed)
            {
                thread.LoopBegin();
                lock (DeadStreamLock)
                {
                    if (!Closed)
                    {
                        // Polls every quarter of the timeout, kept between 100 and 1000 ms. For
                        // example, 10000 gives 1000, 2000 gives 500 and 200 gives 100.
                        DeadStreamLock.Halt(MathAssistant.Max(100, MathAssistant.Min(1000, DeadStreamTimeout / 4)));
                    }
                }
                // Whole elapsed milliseconds must be greater than the timeout. Exactly
                // DeadStreamTimeout ms of silence is not yet dead.
                if (!Closed && (DateTime.UtcNow.Ticks - LastReceiveTicks) / TimeSpan.TicksPerMillisecond > DeadStreamTimeout)
                {
                    Log.WarnFormat("Dead stream detected. Nothing received for {0} ms on {1} stream.", DeadStreamTimeout.ToString(), SdpMediaType);
                    if (OnDeadComponent != null)
                    {
                        OnDeadComponent();
                    }
                    thread.LoopEnd();
                    return;
                }
                thread.LoopEnd();
            }
        }

        #endregion

        #region Receive

        private void ProcessSTUNRequest(STUNMessage request, ICECandidate localCandidate, TransportAddress remoteAddress, bool relayed)
        {
            // Requests count as traffic for the dead-stream check before the Closed test. They are
            // forwarded, with whether they came through a relay, only while open.
            LastReceiveTicks = DateTime.UtcNow.Ticks;
            if (!Closed && localCandidate != null && OnSTUNRequest != null)
            {
                OnSTUNRequest(request, localCandidate, remoteAddress, relayed);
            }
        }

        private void ProcessSTUNResponse(STUNMessage response, ICECandidate localCandidate, TransportAddress remoteAddress)
        {
            // Responses only mark that traffic arrived.
            LastReceiveTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Demultiplexes by the first byte (RFC 5764 5.1.2): 20-63 is DTLS, 128-191 is RTP or RTCP,
        /// where RTCP has a packet type of 192-223 in the second byte (RFC 5761 4).
        /// </summary>
        private void ProcessData(byte[] data, ICECandidate localCandidate, TransportAddress remoteAddress)
        {
            // Dropped input does not update the receive time.
            if (Closed || data == null || data.Length == 0 || localCandidate == null)
            {
                return;
            }
            LastReceiveTicks = DateTime.UtcNow.Ticks;
            int firstByte = data[0];
            // For example, a first byte of 22 (a handshake record) goes to DTLS, and 128 goes to
            // RTP or RTCP. Other first bytes, and RTP or RTCP shorter than 8 bytes, are dropped.
            if (firstByte >= 20 && firstByte <= 63)
            {
                ProcessDtlsPacket(data, localCandidate, remoteAddress);
            }
            else if (firstByte >= 128 && firstByte <= 191 && data.Length >= 8)
            {
                // Null until SDES keys are set or the DTLS handshake ends, and RTP and RTCP are
                // dropped until then.
                Encryptor encryptor = Encryptor;
                if (encryptor == null)
                {
                    return;
                }
                // The second byte of RTP is the marker bit plus the payload type, so only marked
                // payload types 64-95 would fall into this range.
                if (data[1] >= 192 && data[1] <= 223)
                {
                    BytesReceivedRTCP = (BytesReceivedRTCP + data.Length) % 4294967296L;
                    PacketsReceivedRTCP = (PacketsReceivedRTCP + 1) % 4294967296L;
                    RTCPPacket[] packets = encryptor.DecryptRTCP(data);
                    if (packets != null && OnRTCPPackets != null)
                    {
                        OnRTCPPackets(packets, localCandidate, remoteAddress);
                    }
                    if (packets != null)
                    {
                        // The media stream sends a goodbye, with the reason, when it closes.
                        foreach (RTCPPacket packet in packets)
                        {
                            // The first goodbye ends the scan. RaisePeerClose ignores later ones
                            // anyway.
                            if (packet is RTCPByePacket)
                            {
                                RaisePeerClose(((RTCPByePacket)packet).ReasonForLeaving);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    BytesReceivedRTP = (BytesReceivedRTP + data.Length) % 4294967296L;
                    PacketsReceivedRTP = (PacketsReceivedRTP + 1) % 4294967296L;
                    RTPPacket packet = encryptor.DecryptRTP(data);
                    if (packet != null && OnRTPPacket != null)
                    {
                        OnRTPPacket(packet, localCandidate, remoteAddress);
                    }
                }
            }
        }

        private void ProcessDtlsPacket(byte[] data, ICECandidate localCandidate, TransportAddress remoteAddress)
        {
            if (!UseDtls)
            {
                return;
            }

            // Until a check of our own succeeds, DTLS replies go back where the peer's records
            // came from; the peer only sends on a pair it has validated.
            ResponseCandidate = localCandidate;
            ResponseAddress = remoteAddress;

            // A passive endpoint can receive the peer's ClientHello before its own nomination.
            // Starting here builds the server before the record is handed on. Repeat calls return
            // at once.
            if (DtlsEncryptionRole == EncryptionRole.Passive)
            {
                StartDtls();
            }

            // After the handshake, an alert record (close_notify or fatal) means the peer has
            // closed its side of the link.
            if (DtlsState == ICEDtlsHandshakeState.Finished && !PeerClosed)
            {
                foreach (DTLSMessage message in DTLSMessage.ParseMultiple(data))
                {
                    // Epoch 0 alerts are sent before keys change, so only alerts sent after the
                    // handshake count. The record is then not passed to the DTLS client or server.
                    if (message.ContentType == DTLSContentType.Alert && message.Epoch > 0)
                    {
                        RaisePeerClose(null);
                        return;
                    }
                }
            }

            DTLSClient dtlsClient = DtlsClient;
            DTLSServer dtlsServer = DtlsServer;
            if (dtlsClient != null)
            {
                dtlsClient.Receive(data);
            }
            else if (dtlsServer != null)
            {
                dtlsServer.Receive(data);
            }
        }

        /// <summary>
        /// Reports the peer's close once; a null reason becomes the agent's default text.
        /// </summary>
        private void RaisePeerClose(string reason)
        {
            // The check and the set are done together under the lock so only one caller reports.
            // The callback runs outside the lock.
            lock (CloseLock)
            {
                if (PeerClosed || Closed)
                {
                    return;
                }
                PeerClosed = true;
            }
            if (OnPeerClose != null)
            {
                OnPeerClose(reason);
            }
        }

        /// <summary>
        /// Decrypted DTLS application data is SCTP for data streams. The buffer is reused by the
        /// caller, so it is copied first.
        /// </summary>
        private void ProcessDtlsData(byte[] buffer, IntegerHolder length)
        {
            ICESctpManager sctpManager = SctpManager;
            if (sctpManager != null && length.Value > 0)
            {
                // Zero-length data is ignored.
                sctpManager.ProcessIncomingSCTPPacket(BitAssistant.SubArray(buffer, 0, length.Value), length.Value);
            }
        }

        private void ProcessSctpMessage(SCTPMessage message, int channelIndex)
        {
            if (OnSCTPMessage != null)
            {
                OnSCTPMessage(message, channelIndex);
            }
        }

        #endregion

        #region Send

        /// <summary>
        /// Sends on the active pair. Returns the bytes sent, 0 when there is no pair yet, or -1
        /// when the socket is closed.
        /// </summary>
        public int SendRaw(byte[] data)
        {
            ICECandidatePair candidatePair = ActiveCandidatePair;
            ICECandidate localCandidate;
            TransportAddress remoteAddress;
            if (candidatePair != null)
            {
                localCandidate = candidatePair.LocalCandidate;
                remoteAddress = candidatePair.RemoteCandidate;
            }
            else
            {
                // With no valid pair yet, this falls back to the last DTLS source. This lets a
                // passive endpoint answer the handshake before any check of its own succeeds.
                localCandidate = ResponseCandidate;
                remoteAddress = ResponseAddress;
            }
            ICEUdpCandidate udpCandidate = localCandidate as ICEUdpCandidate;
            if (udpCandidate == null || udpCandidate.MessageBroker == null || remoteAddress == null)
            {
                return 0;
            }
            TransportAddress turnRelay = null;
            if (udpCandidate is ICEUdpRelayedCandidate)
            {
                // A relayed candidate sends through its TURN server address.
                turnRelay = ((ICEUdpRelayedCandidate)udpCandidate).ServerAddress;
            }
            int sent = udpCandidate.MessageBroker.SendData(data, remoteAddress, turnRelay);
            // Only traffic on a real pair is reported to that pair.
            if (sent > 0 && candidatePair != null)
            {
                candidatePair.NotifyDataSent();
            }
            return sent;
        }

        public void SendSCTP(SendSCTPArgs sendArgs)
        {
            ICESctpManager sctpManager = SctpManager;
            if (sctpManager == null)
            {
                // Before the association exists the failure goes through the args' callback, and
                // nothing is thrown.
                sendArgs.RaiseFailure(null, null, new Exception("SCTP association is not established."));
                return;
            }
            sctpManager.SendData(sendArgs);
        }

        /// <summary>
        /// Sends an SCTP packet as DTLS application data.
        /// </summary>
        public void EncryptAndSendWithDTLS(byte[] bytes)
        {
            // If no handshake has started, the bytes are dropped.
            DTLSClient dtlsClient = DtlsClient;
            DTLSServer dtlsServer = DtlsServer;
            if (dtlsClient != null)
            {
                dtlsClient.Send(bytes);
            }
            else if (dtlsServer != null)
            {
                dtlsServer.Send(bytes);
            }
        }

        private void SendDtls(byte[] bytes)
        {
            // Once the peer has closed, no DTLS record is written to the socket.
            if (!PeerClosed)
            {
                SendRaw(bytes);
            }
        }

        #endregion

        #region DTLS

        public void InitializeDtls(EncryptionRole encryptionRole, ICEAgentRole role, EncryptionMode[] encryptionModes, Certificate certificate, CipherSuite[] cipherSuites, ProtocolVersion serverMinVersion, ProtocolVersion serverMaxVersion, ProtocolVersion clientVersion)
        {
            lock (DtlsLock)
            {
                DtlsEncryptionRole = encryptionRole;
                // Also replaces the role used for new pair priorities and for
                // UpdateCandidateProps.
                Role = role;
                DtlsEncryptionModes = encryptionModes;
                DtlsCertificate = certificate;
                DtlsCipherSuites = cipherSuites;
                DtlsServerMinVersion = serverMinVersion;
                DtlsServerMaxVersion = serverMaxVersion;
                DtlsClientVersion = clientVersion;
            }
        }

        /// <summary>
        /// Sets the DTLS role negotiated in the answer: Active is the DTLS client, Passive the
        /// server.
        /// </summary>
        public void UpdateDtls(EncryptionRole encryptionRole)
        {
            lock (DtlsLock)
            {
                DtlsEncryptionRole = encryptionRole;
            }
        }

        private void StartDtls()
        {
            bool isClient;
            lock (DtlsLock)
            {
                // A missing certificate, or Closed, returns before DtlsStarted is set, so a later
                // nomination or record can still start DTLS.
                if (!UseDtls || DtlsStarted || Closed || DtlsCertificate == null)
                {
                    return;
                }
                DtlsStarted = true;
                DtlsState = ICEDtlsHandshakeState.Running;

                CipherSuite[] cipherSuites = DtlsCipherSuites;
                if (cipherSuites == null || cipherSuites.Length == 0)
                {
                    // With no configured suites, an ECDHE-RSA AES-128 suite and a plain RSA
                    // AES-128 suite are offered.
                    cipherSuites = new CipherSuite[] { CipherSuite.EcdheRsaAes128Sha, CipherSuite.Aes128Sha };
                }
                SingleAction<byte[]> onRemoteCertificate = new SingleAction<byte[]>(ProcessDtlsRemoteCertificate);
                // Any role other than Passive makes this endpoint the DTLS client.
                isClient = (DtlsEncryptionRole != EncryptionRole.Passive);
                if (isClient)
                {
                    DtlsClient = new DTLSClient(DtlsCertificate, cipherSuites, DtlsClientVersion, DtlsRemoteFingerprintAlgorithm, DtlsRemoteFingerprint, Protocol, onRemoteCertificate);
                    DtlsClient.SupportedSrtpProtectionProfiles = GetSrtpProtectionProfiles();
                    DtlsClient.SctpReceiveCallback = new DoubleAction<byte[], IntegerHolder>(ProcessDtlsData);
                }
                else
                {
                    DtlsServer = new DTLSServer(DtlsCertificate, cipherSuites, DtlsServerMinVersion, DtlsServerMaxVersion, DtlsRemoteFingerprintAlgorithm, DtlsRemoteFingerprint, Protocol, onRemoteCertificate);
                    DtlsServer.SupportedSrtpProtectionProfiles = GetSrtpProtectionProfiles();
                    DtlsServer.SctpReceiveCallback = new DoubleAction<byte[], IntegerHolder>(ProcessDtlsData);
                }
            }

            Log.DebugFormat("Starting DTLS {0} for {1} stream.", isClient ? "client" : "server", SdpMediaType);
            ManagedThread thread = new ManagedThread(RunDtls);
            // The client or server choice is passed on with the thread, so RunDtls uses the side
            // that was built even if UpdateDtls changes the role later.
            thread.State = isClient;
            thread.IsBackground = true;
            thread.Start();
        }

        private void ProcessDtlsRemoteCertificate(byte[] remoteCertificate)
        {
            if (OnDTLSRemoteCertificate != null)
            {
                OnDTLSRemoteCertificate(remoteCertificate);
            }
        }

        /// <summary>
        /// Runs the blocking handshake, then derives the SRTP keys (RTP streams) or opens the SCTP
        /// association, whose client is the DTLS client (data streams).
        /// </summary>
        private void RunDtls(ManagedThread thread)
        {
            // Runs on its own thread because Open blocks until the handshake ends.
            bool isClient = (bool)thread.State;
            bool opened;
            int srtpProtectionProfile;
            byte[] keyingMaterial = null;
            SingleAction<byte[]> sendCallback = new SingleAction<byte[]>(SendDtls);
            try
            {
                if (isClient)
                {
                    opened = DtlsClient.Open(sendCallback);
                    srtpProtectionProfile = DtlsClient.SelectedSrtpProtectionProfile;
                    // If the component closed during the handshake, no keys are taken.
                    if (opened && !Closed)
                    {
                        keyingMaterial = DtlsClient.GetKeyingMaterial();
                    }
                }
                else
                {
                    opened = DtlsServer.Open(sendCallback);
                    srtpProtectionProfile = DtlsServer.SelectedSrtpProtectionProfile;
                    if (opened && !Closed)
                    {
                        keyingMaterial = DtlsServer.GetKeyingMaterial();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("DTLS handshake failed.", ex);
                opened = false;
                srtpProtectionProfile = 0;
            }

            // A close during the handshake ends the thread without changing DtlsState or calling
            // any callback.
            if (Closed)
            {
                return;
            }
            if (!opened || keyingMaterial == null)
            {
                FailDtls(string.Format("DTLS handshake failed for {0} stream.", SdpMediaType));
                return;
            }

            if (Protocol == StreamProtocol.Rtp)
            {
                // A profile outside the four known ones maps to Null and fails the handshake here.
                EncryptionMode encryptionMode = GetEncryptionMode(srtpProtectionProfile);
                if (encryptionMode == EncryptionMode.Null)
                {
                    FailDtls(string.Format("No SRTP protection profile was agreed for {0} stream.", SdpMediaType));
                    return;
                }

                // Exporter output (RFC 5764 4.2): client key, server key, client salt, server salt.
                byte[] clientKey = BitAssistant.SubArray(keyingMaterial, 0, 16);
                // Offsets 0, 16, 32 and 46 with lengths 16, 16, 14 and 14 take the first 60 bytes:
                // two AES-128 keys and two 112-bit salts.
                byte[] serverKey = BitAssistant.SubArray(keyingMaterial, 16, 16);
                byte[] clientSalt = BitAssistant.SubArray(keyingMaterial, 32, 14);
                byte[] serverSalt = BitAssistant.SubArray(keyingMaterial, 46, 14);
                // Each side passes its own key and salt first and the peer's second, so the two
                // Encryptors mirror each other.
                if (isClient)
                {
                    Encryptor = new Encryptor(Protocol, encryptionMode, clientKey, clientSalt, serverKey, serverSalt);
                }
                else
                {
                    Encryptor = new Encryptor(Protocol, encryptionMode, serverKey, serverSalt, clientKey, clientSalt);
                }
                if (OnDTLSEncryptionMode != null)
                {
                    OnDTLSEncryptionMode(encryptionMode);
                }
                Log.DebugFormat("DTLS handshake finished for {0} stream.", SdpMediaType);
                // The Encryptor is set before the state becomes Finished, so media that arrives
                // after Finished can be decrypted.
                DtlsState = ICEDtlsHandshakeState.Finished;
                if (OnDTLSFinished != null)
                {
                    OnDTLSFinished();
                }
            }
            else
            {
                // The SCTP state is Running before DTLS reports Finished, so the agent waits for
                // the association too.
                SctpState = ICESctpInitializationState.Running;
                int channelCount = (SctpChannelCount > 0) ? SctpChannelCount : 1024;
                ICESctpManager sctpManager = new ICESctpManager(this, channelCount, channelCount, SctpAdvertisedReceiverWindow, new EmptyAction(ProcessSctpSuccess), new EmptyAction(ProcessSctpFailure));
                sctpManager.SctpIsServer = !isClient;
                sctpManager.OnSCTPMessage = new DoubleAction<SCTPMessage, int>(ProcessSctpMessage);
                // Assigned before Open, so SCTP data arriving after this point can reach the
                // manager through ProcessDtlsData.
                SctpManager = sctpManager;
                sctpManager.Open();

                Log.DebugFormat("DTLS handshake finished for {0} stream.", SdpMediaType);
                DtlsState = ICEDtlsHandshakeState.Finished;
                if (OnDTLSFinished != null)
                {
                    OnDTLSFinished();
                }
                // Only the DTLS client sends the SCTP INIT. The server answers the peer's.
                if (isClient)
                {
                    sctpManager.Initiate();
                }
            }
        }

        private void FailDtls(string message)
        {
            Log.Error(message);
            // OnDTLSFinished is also raised on failure, so listeners must read DtlsState to tell
            // the outcomes apart.
            DtlsState = ICEDtlsHandshakeState.Failed;
            if (OnDTLSFinished != null)
            {
                OnDTLSFinished();
            }
        }

        private void ProcessSctpSuccess()
        {
            // Success or failure is reported only once. A late call after either has happened is
            // ignored.
            if (SctpState == ICESctpInitializationState.Running)
            {
                SctpState = ICESctpInitializationState.Finished;
                if (!Closed && OnSCTPFinished != null)
                {
                    OnSCTPFinished();
                }
            }
        }

        private void ProcessSctpFailure()
        {
            if (SctpState == ICESctpInitializationState.Running)
            {
                SctpState = ICESctpInitializationState.Failed;
                if (!Closed && OnSCTPFinished != null)
                {
                    OnSCTPFinished();
                }
            }
        }

        /// <summary>
        /// The use_srtp profiles for the stream's encryption modes; the AES profiles when none map.
        /// </summary>
        private int[] GetSrtpProtectionProfiles()
        {
            // Duplicates are dropped and mode order is kept. For example, Default, Aes128Weak,
            // Default gives the two AES profiles. A list of only unmapped modes gives the AES
            // fallback below.
            List<int> profiles = new List<int>();
            if (DtlsEncryptionModes != null)
            {
                foreach (EncryptionMode encryptionMode in DtlsEncryptionModes)
                {
                    int profile = GetSrtpProtectionProfile(encryptionMode);
                    if (profile > 0 && !profiles.Contains(profile))
                    {
                        profiles.Add(profile);
                    }
                }
            }
            if (profiles.Count == 0)
            {
                profiles.Add(SRTPProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_80);
                profiles.Add(SRTPProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_32);
            }
            return profiles.ToArray();
        }

        /// <summary>
        /// The inverse of GetEncryptionMode. Modes without a profile give 0, which callers skip.
        /// </summary>
        private static int GetSrtpProtectionProfile(EncryptionMode encryptionMode)
        {
            switch (encryptionMode)
            {
                case EncryptionMode.Default: return SRTPProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_80;
                case EncryptionMode.Aes128Weak: return SRTPProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_32;
                case EncryptionMode.NullStrong: return SRTPProtectionProfile.SRTP_NULL_HMAC_SHA1_80;
                case EncryptionMode.NullWeak: return SRTPProtectionProfile.SRTP_NULL_HMAC_SHA1_32;
                default: return 0;
            }
        }

        /// <summary>
        /// Any unknown profile, including 0 after a failed handshake, gives Null.
        /// </summary>
        private static EncryptionMode GetEncryptionMode(int srtpProtectionProfile)
        {
            if (srtpProtectionProfile == SRTPProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_80) return EncryptionMode.Default;
            if (srtpProtectionProfile == SRTPProtectionProfile.SRTP_AES128_CM_HMAC_SHA1_32) return EncryptionMode.Aes128Weak;
            if (srtpProtectionProfile == SRTPProtectionProfile.SRTP_NULL_HMAC_SHA1_80) return EncryptionMode.NullStrong;
            if (srtpProtectionProfile == SRTPProtectionProfile.SRTP_NULL_HMAC_SHA1_32) return EncryptionMode.NullWeak;
            return EncryptionMode.Null;
        }

        #endregion

        #region Close

        /// <summary>
        /// Stops SCTP, DTLS (close_notify, unless the peer closed first), keep-alives and the
        /// candidates' sockets, then runs the callback.
        /// </summary>
        public void Close(string reason, bool peerClosed, CallbackState callbackState)
        {
            lock (CloseLock)
            {
                // A repeat call still runs its callback, so every caller is answered.
                if (Closed)
                {
                    if (callbackState != null)
                    {
                        callbackState.Execute();
                    }
                    return;
                }
                if (peerClosed)
                {
                    PeerClosed = true;
                }
                Closed = true;
            }

            // Wakes the dead-stream thread, which then sees Closed and exits.
            lock (DeadStreamLock)
            {
                DeadStreamLock.Pulse();
            }

            // SCTP closes first because its packets travel inside DTLS, then DTLS. Any exception
            // is logged at debug level, and the callback still runs after it.
            try
            {
                ICESctpManager sctpManager = SctpManager;
                if (sctpManager != null)
                {
                    sctpManager.Close();
                }

                // This sends close_notify, which tells the peer that the link is closed.
                DTLSClient dtlsClient = DtlsClient;
                DTLSServer dtlsServer = DtlsServer;
                if (dtlsClient != null)
                {
                    dtlsClient.Close();
                }
                if (dtlsServer != null)
                {
                    dtlsServer.Close();
                }

                ICECandidatePair activeCandidatePair = ActiveCandidatePair;
                foreach (ICECandidatePair candidatePair in ValidList.CandidatePairs)
                {
                    candidatePair.StopKeepAlive(null);
                }
                if (activeCandidatePair != null)
                {
                    activeCandidatePair.StopKeepAlive(null);
                }

                // Every candidate is marked closing before any socket closes. Only host candidates
                // with a broker are closed directly.
                foreach (ICECandidate candidate in Candidates)
                {
                    candidate.Closing = true;
                }
                foreach (ICECandidate candidate in Candidates)
                {
                    ICEUdpHostCandidate hostCandidate = candidate as ICEUdpHostCandidate;
                    if (hostCandidate != null && hostCandidate.MessageBroker != null)
                    {
                        hostCandidate.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(string.Format("Could not close {0} stream component {1} cleanly.", SdpMediaType, Id.ToString()), ex);
            }

            if (callbackState != null)
            {
                callbackState.Execute();
            }
        }

        #endregion
    }
}
