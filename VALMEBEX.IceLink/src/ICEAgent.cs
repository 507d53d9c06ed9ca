/*
 * Runs one ICE session for a set of media streams, from the SDP offer/answer through connectivity
 * checks to carrying RTP, RTCP and SCTP traffic. Create and Accept may be called in either order,
 * and whichever finishes second calls DoICE. DoICE gathers local candidates, starts the check
 * thread and marks the agent ready for candidates. The check thread pulls waiting pairs through
 * GetWaitingCandidatePair and reports back through ConcludeProcessing, which moves State to
 * Completing and then Completed. Local candidates, remote candidates and inbound peer events are
 * queued behind flags or State under their own locks until the agent is ready for them, then
 * flushed in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// DynamicProperties, which every event argument built here carries, is not declared in this
    /// class and comes from the Dynamic base.
    /// </summary>
    internal class ICEAgent : Dynamic
    {
        /// <summary>
        /// Guards State, CreateArgs, AcceptArgs, DisconnectArgs and the four inbound event queues,
        /// which are flushed while it is held.
        /// </summary>
        private object StateLock = new object();
        /// <summary>
        /// Guards PeerReady together with CandidateArgsQueue, so that a local candidate is either
        /// queued before the flush in DoICE or raised directly after it.
        /// </summary>
        private object PeerReadyLock = new object();
        /// <summary>
        /// Guards RemoteCandidateQueue and the change of ReadyForRemoteCandidates to true.
        /// </summary>
        private object RemoteCandidateQueueLock = new object();
        /// <summary>
        /// Guards only the DisconnectsRemaining countdown.
        /// </summary>
        private object DisconnectLock = new object();

        /// <summary>
        /// The negotiated streams. Position i matches m-line i of both the local and the remote
        /// SDP, and candidate and media indexes are looked up here by that position.
        /// </summary>
        private List<ICEMediaStream> _MediaStreams = new List<ICEMediaStream>();
        /// <summary>
        /// Local candidates found before DoICE sets PeerReady. They are raised through OnCandidate
        /// when DoICE reaches that point.
        /// </summary>
        private List<ICELocalCandidateArgs> CandidateArgsQueue = new List<ICELocalCandidateArgs>();
        /// <summary>
        /// Peer SCTP messages that arrive before State reaches Completing. ConcludeProcessing
        /// delivers them after the queued RTP and RTCP items.
        /// </summary>
        private List<ICEPeerSCTPMessageArgs> PeerSCTPMessageArgsQueue = new List<ICEPeerSCTPMessageArgs>();
        /// <summary>
        /// Peer RTP packets held until the agent is up. They are delivered first in the flush,
        /// before RTCP, SCTP and close events.
        /// </summary>
        private List<ICEPeerRTPPacketArgs> PeerRTPPacketArgsQueue = new List<ICEPeerRTPPacketArgs>();
        private List<ICEPeerRTCPPacketsArgs> PeerRTCPPacketsArgsQueue = new List<ICEPeerRTCPPacketsArgs>();
        /// <summary>
        /// Peer close notices held until the agent is up. They are flushed last, so queued media is
        /// delivered before the disconnect starts.
        /// </summary>
        private List<ICEPeerCloseArgs> PeerCloseArgsQueue = new List<ICEPeerCloseArgs>();

        /// <summary>
        /// Remote candidates passed to AddRemoteCandidate before the remote SDP has been processed.
        /// They are replayed by ProcessEarlyRemoteCandidates.
        /// </summary>
        private List<Candidate> RemoteCandidateQueue = new List<Candidate>();

        /// <summary>
        /// When true, Create waits EarlyCandidatesTimeout before producing the SDP. Candidates
        /// gathered in that window are written into the SDP instead of being raised through
        /// OnCandidate.
        /// </summary>
        private bool EarlyCandidates = false;
        private int EarlyCandidatesTimeout = 0;
        private TimeoutTimer EarlyCandidatesTimer = null;
        /// <summary>
        /// Filled by ProcessCandidate from gathering threads and read once by the timeout callback,
        /// so both access it under EarlyCandidateResultsLock.
        /// </summary>
        private List<ICECandidate> EarlyCandidateResults = new List<ICECandidate>();
        private object EarlyCandidateResultsLock = new object();
        /// <summary>
        /// The caller's streams. An offerer uses them as they are, and an answerer uses them as
        /// templates to match against the offer.
        /// </summary>
        private ICEMediaStream[] DesiredMediaStreams = null;
        /// <summary>
        /// The three TURN arrays are handed together to each stream's DiscoverCandidates. A null
        /// argument becomes a one-element array holding an empty string.
        /// </summary>
        private string[] TurnUsernames = null;
        private string[] TurnRealms = null;
        private string[] TurnPasswords = null;
        /// <summary>
        /// Pulls work through GetWaitingCandidatePair and reports through ConcludeProcessing. DoICE
        /// starts it, and FinalProcessing or Disconnect stops it.
        /// </summary>
        private ICECheckThread CheckThread = null;

        private ICECreateArgs CreateArgs = null;
        private ICEAcceptArgs AcceptArgs = null;
        private ICEDisconnectArgs DisconnectArgs = null;

        /// <summary>
        /// The parsed remote SDP. It is the offer on the answering side and the answer on the
        /// offering side. DoICE reads it again for session attributes and per-stream data.
        /// </summary>
        private SDPMessage AcceptMessage = null;
        /// <summary>
        /// Moves from Inactive to Running in DoICE, then to Completing in ConcludeProcessing and to
        /// Completed in FinalProcessing. Failed is set when checks, DTLS or SCTP fail. Disconnect
        /// sets it back to Inactive.
        /// </summary>
        private ICEAgentState State;
        /// <summary>
        /// Both flags are read once without a lock and read again inside their lock before anything
        /// is queued, so the common ready path takes no lock.
        /// </summary>
        private bool PeerReady = false;
        private bool ReadyForRemoteCandidates = false;

        /// <summary>
        /// The DTLS fields are copied onto every stream that offers DTLS. The certificate is
        /// created or regenerated once and then shared by those streams.
        /// </summary>
        private Certificate DtlsCertificate = null;
        private CipherSuite[] DtlsCipherSuites = null;
        private ProtocolVersion DtlsServerMinVersion;
        private ProtocolVersion DtlsServerMaxVersion;
        private ProtocolVersion DtlsClientVersion;

        /// <summary>
        /// PublicIPAddresses are pushed to each stream. PrivateIPAddresses are used only in
        /// GatherCandidates, where a non-empty array replaces adapter enumeration.
        /// </summary>
        private string[] PublicIPAddresses;
        private string[] PrivateIPAddresses;

        /// <summary>
        /// Set by GatherCandidatesEarly and called once by the early-candidate timer with the
        /// collected candidates and the pending SDP.
        /// </summary>
        private DoubleAction<ICECandidate[], SDPMessage> GatherCandidatesEarlyCallback;

        /// <summary>
        /// Set to the stream count when a disconnect starts and counted down by each stream's close
        /// callback.
        /// </summary>
        private int DisconnectsRemaining = 0;

        /// <summary>
        /// DesiredMediaStreams is assigned before most property setters run, so each setter's
        /// UpdateMediaStreamProps already reaches the desired streams. Role is set before that,
        /// while the array is still null, which the null check in UpdateMediaStreamProps allows.
        /// mediaStreams must not be null because the loop below enumerates it.
        /// </summary>
        public ICEAgent(bool initiator, ICEAgentRole role, TransportAddress[] serverAddresses, ICEMediaStream[] mediaStreams, string[] turnUsernames, string[] turnRealms, string[] turnPasswords, Certificate dtlsCertificate, CipherSuite[] dtlsCipherSuites, ProtocolVersion dtlsServerMinVersion, ProtocolVersion dtlsServerMaxVersion, ProtocolVersion dtlsClientVersion, string[] publicIPAddresses, string[] privateIPAddresses, string iceUsernameFragment, string icePassword, string cname, bool earlyCandidates, int earlyCandidatesTimeout, VirtualAdapter[] virtualAdapters, bool suppressPrivateCandidates, bool suppressPublicCandidates, bool suppressRelayCandidates, bool disableAutomaticReports, int keepAliveInterval, int deadStreamTimeout)
        {
            Initiator = initiator;
            Role = role;
            // A null server list becomes empty, so later loops over ServerAddresses and the stream
            // constructors never see null.
            ServerAddresses = serverAddresses ?? new TransportAddress[0];
            DesiredMediaStreams = mediaStreams;
            TurnUsernames = turnUsernames ?? new string[] { string.Empty };
            TurnRealms = turnRealms ?? new string[] { string.Empty };
            TurnPasswords = turnPasswords ?? new string[] { string.Empty };
            DtlsCertificate = dtlsCertificate;
            DtlsCipherSuites = dtlsCipherSuites;
            DtlsServerMinVersion = dtlsServerMinVersion;
            DtlsServerMaxVersion = dtlsServerMaxVersion;
            DtlsClientVersion = dtlsClientVersion;
            PublicIPAddresses = publicIPAddresses;
            PrivateIPAddresses = privateIPAddresses;
            EarlyCandidates = earlyCandidates;
            EarlyCandidatesTimeout = earlyCandidatesTimeout;
            VirtualAdapters = virtualAdapters;
            SuppressPrivateCandidates = suppressPrivateCandidates;
            SuppressPublicCandidates = suppressPublicCandidates;
            SuppressRelayCandidates = suppressRelayCandidates;
            DisableAutomaticReports = disableAutomaticReports;
            KeepAliveInterval = keepAliveInterval;
            DeadStreamTimeout = deadStreamTimeout;

            // Any of cname, ufrag or password left null is generated. The generated password is
            // derived from the final username, whether that username was supplied or generated.
            GeneratedCname = cname == null ? SDPIceUfragAttribute.GenerateUfrag() : cname;
            GeneratedUsername = iceUsernameFragment == null ? SDPIceUfragAttribute.GenerateUfrag() : iceUsernameFragment;
            GeneratedPassword = icePassword == null ? SDPIcePasswordAttribute.GeneratePassword(GeneratedUsername) : icePassword;

            // Eight random bytes are read as one network-order 64-bit value, the ICE tie-breaker
            // that each stream receives through UpdateMediaStreamProps.
            byte[] tieBreakerBytes = new byte[8];
            LockedRandomizer.NextBytes(tieBreakerBytes);
            TieBreaker = BitAssistant.ToLongNetwork(tieBreakerBytes, 0); // must be about 64 bits

            // Each desired stream gets the agent-wide settings and the agent's callbacks before
            // its encryption is initialised. The same steps are repeated in
            // ProcessOfferedMediaStreams for the streams built from an offer.
            foreach (ICEMediaStream mediaStream in DesiredMediaStreams)
            {
                UpdateMediaStreamProps(mediaStream);
                SetMediaStreamCallbacks(mediaStream);

                if (mediaStream.OfferDtls)
                {
                    // The first DTLS stream creates a certificate when none was supplied. Later
                    // streams find DtlsCertificate set and share it, after regenerating it if it
                    // is expiring and allows that.
                    if (DtlsCertificate == null)
                    {
                        Log.Info("Generating DTLS certificate.");
                        DtlsCertificate = Certificate.GenerateCertificate();
                        Log.Info("DTLS certificate has been generated.");
                    }
                    else
                    {
                        // regenerate if necessary
                        if (DtlsCertificate.IsExpiring && DtlsCertificate.AutoRegenerate)
                        {
                            DtlsCertificate.Regenerate();
                        }
                    }

                    mediaStream.DtlsCertificate = DtlsCertificate;
                    mediaStream.DtlsCipherSuites = DtlsCipherSuites;
                    mediaStream.DtlsServerMinVersion = DtlsServerMinVersion;
                    mediaStream.DtlsServerMaxVersion = DtlsServerMaxVersion;
                    mediaStream.DtlsClientVersion = DtlsClientVersion;
                }

                // Called for every stream. OfferDtls tells the stream whether to set up DTLS or
                // its other encryption modes.
                mediaStream.InitializeEncryption(mediaStream.OfferDtls);
            }

            // DoICE proceeds only from Inactive, so this value lets the first Create/Accept pair
            // start the checks.
            State = ICEAgentState.Inactive;

            // The check thread keeps the Role given at construction. Role has only a private
            // setter and is assigned only in the constructor.
            CheckThread = new ICECheckThread(Role, KeepAliveInterval, GetWaitingCandidatePair, ConcludeProcessing);
        }

        #region Events

        /// <summary>
        /// Raised on the threads that cause them: Create/Accept, gathering, the check thread,
        /// stream receive threads or timers. Handlers are copied to a local before being called.
        /// </summary>
        public event SingleAction<ICEAgentInitArgs> OnInit;
        public event SingleAction<ICEAgentUpArgs> OnUp;
        public event SingleAction<ICEAgentCandidateArgs> OnCandidate;
        public event SingleAction<ICEAgentLocalAddressesArgs> OnLocalAddresses;
        public event SingleAction<ICEAgentReceiveRTPArgs> OnReceiveRTP;
        public event SingleAction<ICEAgentReceiveRTCPArgs> OnReceiveRTCP;
        public event SingleAction<ICEAgentReceiveSCTPArgs> OnReceiveSCTP;
        public event SingleAction<ICEAgentSendRTCPArgs> OnSendRTCP;
        public event SingleAction<ICEAgentDownArgs> OnDown;
        public event SingleAction<byte[]> OnRemoteCertificate;

        #endregion

        // General

        private bool _Initiator;
        /// <summary>
        /// Unlike the properties below, Initiator is not pushed to the streams. It is only reported
        /// in the Init and Up event arguments.
        /// </summary>
        public bool Initiator
        {
            get { return _Initiator; }
            set { _Initiator = value; }
        }

        private ICEAgentRole _Role;
        /// <summary>
        /// This setter and the other private setters below store the value and then push all
        /// agent-wide settings again to the negotiated and desired streams. That is how the
        /// constructor's assignments reach each stream.
        /// </summary>
        public ICEAgentRole Role
        {
            get { return _Role; }
            private set
            {
                _Role = value;
                UpdateMediaStreamProps();
            }
        }

        private bool _SuppressPrivateCandidates;
        public bool SuppressPrivateCandidates
        {
            get { return _SuppressPrivateCandidates; }
            private set
            {
                _SuppressPrivateCandidates = value;
                UpdateMediaStreamProps();
            }
        }

        private bool _SuppressPublicCandidates;
        public bool SuppressPublicCandidates
        {
            get { return _SuppressPublicCandidates; }
            private set
            {
                _SuppressPublicCandidates = value;
                UpdateMediaStreamProps();
            }
        }

        private bool _SuppressRelayCandidates;
        public bool SuppressRelayCandidates
        {
            get { return _SuppressRelayCandidates; }
            private set
            {
                _SuppressRelayCandidates = value;
                UpdateMediaStreamProps();
            }
        }

        private int _KeepAliveInterval;
        public int KeepAliveInterval
        {
            get { return _KeepAliveInterval; }
            private set
            {
                _KeepAliveInterval = value;
                UpdateMediaStreamProps();
            }
        }

        private int _DeadStreamTimeout;
        public int DeadStreamTimeout
        {
            get { return _DeadStreamTimeout; }
            private set
            {
                _DeadStreamTimeout = value;
                UpdateMediaStreamProps();
            }
        }

        private string _GeneratedCname;
        public string GeneratedCname
        {
            get { return _GeneratedCname; }
            private set
            {
                _GeneratedCname = value;
                UpdateMediaStreamProps();
            }
        }

        private string _GeneratedUsername;
        public string GeneratedUsername
        {
            get { return _GeneratedUsername; }
            private set
            {
                _GeneratedUsername = value;
                UpdateMediaStreamProps();
            }
        }

        private string _GeneratedPassword;
        public string GeneratedPassword
        {
            get { return _GeneratedPassword; }
            private set
            {
                _GeneratedPassword = value;
                UpdateMediaStreamProps();
            }
        }

        private long _TieBreaker;
        public long TieBreaker
        {
            get { return _TieBreaker; }
            private set
            {
                _TieBreaker = value;
                UpdateMediaStreamProps();
            }
        }

        private bool _DisableAutomaticReports;
        public bool DisableAutomaticReports
        {
            get { return _DisableAutomaticReports; }
            private set
            {
                _DisableAutomaticReports = value;
                UpdateMediaStreamProps();
            }
        }

        private VirtualAdapter[] _VirtualAdapters;
        public VirtualAdapter[] VirtualAdapters
        {
            get { return _VirtualAdapters; }
            private set
            {
                _VirtualAdapters = value;
                UpdateMediaStreamProps();
            }
        }

        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty array.
        /// </summary>
        public TransportAddress[] ServerAddresses { get; private set; }

        // Media

        public ICEMediaStream[] MediaStreams
        {
            // Returns a new array each time, so callers that index it see a snapshot taken at that
            // moment.
            get { return _MediaStreams.ToArray(); }
        }

        // Create and Accept

        public void Create(ICECreateArgs createArgs)
        {
            // Create runs once. A second call throws before anything changes. CreateArgs is set
            // under the lock so that a concurrent Accept can see that Create has started.
            lock (StateLock)
            {
                if (CreateArgs != null) throw new Exception("Create has already been invoked.");
                CreateArgs = createArgs;
            }

            SDPMessage sdpMessage = null;

            try
            {
                // get media to put in SDP message

                if (AcceptArgs != null)
                {
                    // Answering: the offer was already parsed by Accept. Each offered m-line is
                    // matched against the desired streams, and candidates already in the offer are
                    // registered. _MediaStreams must be filled first, because
                    // PerformAddRemoteCandidate indexes into it.
                    _MediaStreams.AddRange(ProcessOfferedMediaStreams(ICEMediaStream.FromSDPMediaDescriptions(AcceptMessage.MediaDescriptions, AcceptMessage, ServerAddresses)));
                    ProcessEarlyRemoteCandidates(AcceptMessage);
                }
                else
                {
                    // Offering: Init is raised here because Accept has not run, and the desired
                    // streams become the negotiated streams unchanged.
                    RaiseInit();
                    _MediaStreams.AddRange(DesiredMediaStreams);
                }

                // build SDP message

                sdpMessage = new SDPMessage(new SDPOrigin("127.0.0.1"), "IceLink");
                // One media description is written per stream, in list order, so m-line i of the
                // outgoing SDP describes _MediaStreams[i].
                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    sdpMessage.AddMediaDescription(mediaStream.ToSDPMediaDescription());
                }
            }
            catch (Exception ex)
            {
                // Errors while building the SDP reach the caller only through OnFailure followed
                // by OnComplete, and neither candidate gathering nor ICE starts.
                RaiseCreateFailure(ex);
                RaiseCreateComplete();
                return;
            }

            // gather candidates if necessary

            if (EarlyCandidates)
            {
                // The SDP is held until the early-candidate timer fires. FinishCreate then runs on
                // the timer's thread.
                GatherCandidatesEarly(GatheredCandidatesEarly, sdpMessage); // this asynchronously calls back to GatheredCandidatesEarly
            }
            else
            {
                // Without early candidates the SDP goes out with no candidates. They are gathered
                // in DoICE and raised one at a time through OnCandidate.
                FinishCreate(sdpMessage);
            }
        }

        /// <summary>
        /// Runs once when the early-candidate timeout fires. It adds each collected candidate to
        /// its m-line, then points each m-line's port, connection data and a=rtcp at a chosen
        /// component 1 or component 2 candidate. The origin is updated for every m-line that has a
        /// component 1 candidate, so the last such m-line decides it.
        /// </summary>
        private void GatheredCandidatesEarly(ICECandidate[] candidates, SDPMessage sdpMessage)
        {
            // add candidates

            foreach (ICECandidate candidate in candidates)
            {
                // MediaStreamIndex selects the m-line. It equals the position in _MediaStreams,
                // which matches the SDP order.
                sdpMessage.MediaDescriptions[candidate.MediaStreamIndex].AddMediaAttribute(candidate.ToSDPCandidateAttribute());
            }

            // set connection data to best candidate

            foreach (SDPMediaDescription mediaDescription in sdpMessage.MediaDescriptions)
            {
                // get local rtp candidate and local rtcp candidate

                SDPCandidateAttribute rtpCandidate = null;
                SDPCandidateAttribute rtcpCandidate = null;
                // The scan keeps overwriting, so the last component 1 and the last component 2
                // attributes in the m-line win. For example, with host then relay candidates for
                // component 1, the relay candidate is chosen.
                foreach (SDPAttribute attribute in mediaDescription.MediaAttributes)
                {
                    if (attribute is SDPCandidateAttribute)
                    {
                        SDPCandidateAttribute candidateAttribute = (SDPCandidateAttribute)attribute;
                        if (candidateAttribute.ComponentId == 1) rtpCandidate = candidateAttribute;
                        else if (candidateAttribute.ComponentId == 2) rtcpCandidate = candidateAttribute;
                    }
                }

                // set missing rtcp candidate (multiplexing)

                if (rtpCandidate != null && rtcpCandidate == null)
                {
                    // A component 2 candidate that is missing is taken to mean RTCP shares the RTP
                    // transport, so a=rtcp gets the RTP port and address.
                    rtcpCandidate = rtpCandidate;
                }

                if (rtpCandidate != null)
                {
                    // set origin

                    sdpMessage.Origin.Update(rtpCandidate.ConnectionAddress);

                    // set media port

                    if (mediaDescription.Media != null)
                    {
                        // With a chosen RTP candidate on port 50000, for example, the m-line
                        // becomes "m=audio 50000 ...", pointing at the gathered address.
                        mediaDescription.Media.TransportPort = rtpCandidate.Port;
                    }

                    // set connection data

                    if (mediaDescription.ConnectionData != null)
                    {
                        mediaDescription.ConnectionData.Update(rtpCandidate.ConnectionAddress);
                    }
                }

                // set rtcp attribute

                if (rtcpCandidate != null)
                {
                    // Every a=rtcp attribute in the m-line is updated to the chosen component 2
                    // candidate, or to the component 1 candidate when RTCP is multiplexed.
                    foreach (SDPAttribute attribute in mediaDescription.MediaAttributes)
                    {
                        if (attribute is SDPRtcpAttribute)
                        {
                            ((SDPRtcpAttribute)attribute).Update(rtcpCandidate.Port, rtcpCandidate.ConnectionAddress);
                        }
                    }
                }
            }

            // The SDP is returned only after the candidate attributes and addresses have been
            // patched in.
            FinishCreate(sdpMessage);
        }

        /// <summary>
        /// Success and Complete are raised first. ICE starts here only on the answering side, where
        /// Accept has already run. An offerer starts ICE when Accept receives the answer.
        /// </summary>
        private void FinishCreate(SDPMessage sdpMessage)
        {
            RaiseCreateSuccess(new OfferAnswer { SdpMessage = sdpMessage.ToString() });
            RaiseCreateComplete();
            if (AcceptArgs != null)
            {
                DoICE();
            }
        }

        public void Accept(ICEAcceptArgs acceptArgs)
        {
            // Accept runs once. A second call throws. Setting AcceptArgs under the lock lets a
            // later Create see that it is answering.
            lock (StateLock)
            {
                if (AcceptArgs != null) throw new Exception("Accept has already been invoked.");
                AcceptArgs = acceptArgs;
            }

            // Parsing happens before the try, so malformed SDP is thrown to the caller of Accept
            // rather than reported through OnFailure.
            AcceptMessage = SDPMessage.Parse(acceptArgs.OfferAnswer.SdpMessage);

            try
            {
                if (CreateArgs != null)
                {
                    // Offering side: the answer prunes our streams' encryption modes and formats
                    // and records peer credentials. Candidates in the answer are then registered
                    // against those streams.
                    ProcessAnsweredMediaStreams(ICEMediaStream.FromSDPMediaDescriptions(AcceptMessage.MediaDescriptions, AcceptMessage, ServerAddresses));
                    ProcessEarlyRemoteCandidates(AcceptMessage);
                }
                else
                {
                    // Answering side: Init is raised here. Streams are built later, when Create
                    // processes this offer.
                    RaiseInit();
                }
            }
            catch (Exception ex)
            {
                RaiseAcceptFailure(ex);
                RaiseAcceptComplete();
                return;
            }

            // DoICE starts only after the caller has been told that Accept succeeded, and only
            // when Create has already run.
            RaiseAcceptSuccess();
            RaiseAcceptComplete();
            if (CreateArgs != null)
            {
                DoICE();
            }
        }

        /// <summary>
        /// Turns candidate data in the remote SDP into remote candidates per m-line, using
        /// a=candidate lines, a=rtcp and the m-line port. It then replays candidates that arrived
        /// through AddRemoteCandidate before the remote SDP was ready, and opens AddRemoteCandidate
        /// for direct use.
        /// </summary>
        private void ProcessEarlyRemoteCandidates(SDPMessage acceptMessage)
        {
            // get candidates

            string generalConnectionAddress = null;
            if (acceptMessage.ConnectionData != null)
            {
                generalConnectionAddress = acceptMessage.ConnectionData.ConnectionAddress;
            }

            for (int i = 0; i < acceptMessage.MediaDescriptions.Length; i++)
            {
                SDPMediaDescription mediaDescription = acceptMessage.MediaDescriptions[i];
                // An m-line with its own c= line uses that address. Otherwise the session-level c=
                // address applies, and it may be null when neither exists.
                string connectionAddress = generalConnectionAddress;
                if (mediaDescription.ConnectionData != null)
                {
                    connectionAddress = mediaDescription.ConnectionData.ConnectionAddress;
                }

                foreach (SDPAttribute attribute in mediaDescription.MediaAttributes)
                {
                    if (attribute is SDPCandidateAttribute)
                    {
                        // The loop position i is the media index, so a candidate lands on
                        // _MediaStreams[i].
                        PerformAddRemoteCandidate(i, (SDPCandidateAttribute)attribute);
                    }
                    else if (attribute is SDPRtcpAttribute)
                    {
                        SDPRtcpAttribute rtcpAttribute = (SDPRtcpAttribute)attribute;
                        string rtcpConnectionAddress = rtcpAttribute.ConnectionAddress;
                        int rtcpPort = rtcpAttribute.Port;
                        // The a=rtcp attribute follows the same placeholder rule as the media-line
                        // port below. Any other port becomes a component 2 host candidate at the
                        // attribute's own address.
                        if (rtcpPort != 0 && rtcpPort != 9)
                        {
                            PerformAddRemoteCandidate(i, new ICEUdpHostCandidate(rtcpConnectionAddress, rtcpPort, 2, mediaDescription.Media.MediaType, i).ToSDPCandidateAttribute());
                        }
                    }
                }

                int port = mediaDescription.Media.TransportPort;
                // Ports 0 and 9 are treated as placeholders and never become host candidates. Any
                // other port on the media line becomes an implicit component 1 candidate at the
                // line's connection address, or at the session-level address when the line has
                // none. It comes after the a=candidate lines, so that an early candidate at the same
                // address keeps its own type and priority.
                if (port != 0 && port != 9)
                {
                    PerformAddRemoteCandidate(i, new ICEUdpHostCandidate(connectionAddress, port, 1, mediaDescription.Media.MediaType, i).ToSDPCandidateAttribute());
                }
            }

            // indicate that remote candidates can be retrieved

            if (!ReadyForRemoteCandidates)
            {
                // The queue is replayed and the flag is set under the same lock that
                // AddRemoteCandidate uses, so no candidate can be queued after the flush and left
                // there.
                lock (RemoteCandidateQueueLock)
                {
                    if (!ReadyForRemoteCandidates)
                    {
                        foreach (Candidate candidate in RemoteCandidateQueue)
                        {
                            // Queued candidates keep their attribute as a string and are parsed
                            // only now, after the SDP-based candidates have been added.
                            PerformAddRemoteCandidate(candidate.SdpMediaIndex.Value, (SDPCandidateAttribute)SDPAttribute.Parse(candidate.SdpCandidateAttribute));
                        }
                        RemoteCandidateQueue.Clear();
                        ReadyForRemoteCandidates = true;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one answering stream per offered m-line, in the same order. Each remote stream
        /// takes the first desired stream with the same media type and protocol that passes the
        /// support checks. When none does, a disabled inactive copy keeps the m-line count equal to
        /// the offer.
        /// </summary>
        private ICEMediaStream[] ProcessOfferedMediaStreams(ICEMediaStream[] remoteMediaStreams)
        {
            List<ICEMediaStream> mediaStreams = new List<ICEMediaStream>();
            foreach (ICEMediaStream remoteMediaStream in remoteMediaStreams)
            {
                // Reset for each remote stream, so a failed match or a fallback copy does not
                // inherit DTLS or multiplexing from an earlier m-line.
                bool useDtls = false;
                bool multiplexRtpRtcp = true;
                ICEMediaStream mediaStream = null;
                foreach (ICEMediaStream desiredMediaStream in DesiredMediaStreams)
                {
                    if (desiredMediaStream.SdpMediaType == remoteMediaStream.SdpMediaType
                        && desiredMediaStream.Protocol == remoteMediaStream.Protocol)
                    {
                        // DTLS is used only when both sides offer it. RTP/RTCP multiplexing
                        // likewise needs both sides to agree.
                        useDtls = desiredMediaStream.OfferDtls && remoteMediaStream.OfferDtls;
                        multiplexRtpRtcp = desiredMediaStream.MultiplexRtpRtcp && remoteMediaStream.MultiplexRtpRtcp;

                        // A desired stream is considered only if the remote stream lists at least
                        // one encryption mode or DTLS was agreed. Otherwise the search moves on to
                        // the next desired stream.
                        if (remoteMediaStream.EncryptionModes.Length > 0 || useDtls)
                        {
                            // find supported media formats

                            List<ICEMediaFormat> mediaFormats = new List<ICEMediaFormat>();
                            // Formats match on case-insensitive encoding name, clock rate and
                            // encoding parameters. The payload type is not compared, and the
                            // remote format object is kept. For example, a remote "OPUS/48000/2"
                            // as payload 111 matches a desired "opus/48000/2", and the answer uses
                            // 111.
                            foreach (ICEMediaFormat remoteMediaFormat in remoteMediaStream.MediaFormats)
                            {
                                foreach (ICEMediaFormat desiredMediaFormat in desiredMediaStream.MediaFormats)
                                {
                                    if (desiredMediaFormat.EncodingName.ToLower() == remoteMediaFormat.EncodingName.ToLower()
                                        && desiredMediaFormat.ClockRate == remoteMediaFormat.ClockRate
                                        && desiredMediaFormat.EncodingParameters == remoteMediaFormat.EncodingParameters)
                                    {
                                        mediaFormats.Add(remoteMediaFormat);
                                        break;
                                    }
                                }
                            }

                            // find supported encryption modes

                            List<EncryptionMode> encryptionModes = new List<EncryptionMode>();
                            // The common modes keep the remote list's order, so the first one
                            // chosen below is the remote side's first mode that the desired stream
                            // also supports.
                            foreach (EncryptionMode remoteEncryptionMode in remoteMediaStream.EncryptionModes)
                            {
                                foreach (EncryptionMode desiredEncryptionMode in desiredMediaStream.EncryptionModes)
                                {
                                    if (remoteEncryptionMode == desiredEncryptionMode)
                                    {
                                        encryptionModes.Add(remoteEncryptionMode);
                                        break;
                                    }
                                }
                            }

                            // select the first supported stream

                            bool streamSupported = true;
                            // SCTP streams need the same SCTP protocol and agreed DTLS, and
                            // formats and modes are not checked. RTP streams need at least one
                            // common format and either DTLS or one common encryption mode.
                            if (desiredMediaStream.Protocol == StreamProtocol.Sctp)
                            {
                                if (desiredMediaStream.SctpProtocol != remoteMediaStream.SctpProtocol) streamSupported = false;
                                if (!useDtls) streamSupported = false;
                            }
                            else
                            {
                                if (mediaFormats.Count == 0) streamSupported = false;
                                if (!useDtls && encryptionModes.Count == 0) streamSupported = false;
                            }
                            if (streamSupported)
                            {
                                // prepare encryption modes

                                EncryptionMode[] encryptionModesToUse = useDtls ? new EncryptionMode[0] : new EncryptionMode[] { encryptionModes[0] };

                                // prepare direction (inverse receiveonly / sendonly)

                                Direction direction = desiredMediaStream.Direction;
                                // Only a desired SendReceive stream is adjusted. A remote
                                // ReceiveOnly gives SendOnly, a remote SendOnly gives ReceiveOnly,
                                // and anything else stays SendReceive. A desired one-way direction
                                // is kept as it is.
                                if (direction == Direction.SendReceive)
                                {
                                    if (remoteMediaStream.Direction == Direction.ReceiveOnly)
                                    {
                                        direction = Direction.SendOnly;
                                    }
                                    else if (remoteMediaStream.Direction == Direction.SendOnly)
                                    {
                                        direction = Direction.ReceiveOnly;
                                    }
                                }

                                // prepare encryption role

                                EncryptionRole encryptionRole = desiredMediaStream.EncryptionRole;
                                // A Default role takes the opposite of the remote role: Passive
                                // when the remote side is Active, and Active in every other case,
                                // including a remote Default.
                                if (encryptionRole == EncryptionRole.Default)
                                {
                                    if (remoteMediaStream.EncryptionRole == EncryptionRole.Active)
                                    {
                                        encryptionRole = EncryptionRole.Passive;
                                    }
                                    else
                                    {
                                        encryptionRole = EncryptionRole.Active;
                                    }
                                }

                                // create media stream

                                mediaStream = new ICEMediaStream(ServerAddresses, mediaFormats.ToArray(), desiredMediaStream.SdpMediaType, desiredMediaStream.Protocol, desiredMediaStream.RtpMode, direction, encryptionModesToUse, encryptionRole, useDtls, multiplexRtpRtcp, desiredMediaStream.SctpProtocol, desiredMediaStream.SctpChannelCount, desiredMediaStream.SctpPort, desiredMediaStream.SctpMaxMessageSize, desiredMediaStream.SynchronizationSource, remoteMediaStream.Index, desiredMediaStream.SendNackBufferLength);

                                // assign settings

                                mediaStream.PortMin = desiredMediaStream.PortMin;
                                // Settings that the constructor does not take are copied from the
                                // matched desired stream, so port range, packet queue limit,
                                // keep-alive thread choice and dynamic properties follow the
                                // caller's template.
                                mediaStream.PortMax = desiredMediaStream.PortMax;
                                mediaStream.MaxQueuedPackets = desiredMediaStream.MaxQueuedPackets;
                                mediaStream.DisableKeepAliveThread = desiredMediaStream.DisableKeepAliveThread;
                                mediaStream.DynamicProperties = desiredMediaStream.DynamicProperties;

                                // set remote fingerprint if necessary

                                if (useDtls)
                                {
                                    // The peer's fingerprint is recorded only when DTLS was agreed
                                    // for this stream.
                                    mediaStream.SetRemoteFingerprintAttribute(remoteMediaStream.FingerprintAttribute);
                                }

                                // found supported stream, so break
                                break;
                            }
                        }
                    }
                }

                // No desired stream matched. The copy mirrors the remote stream so the answer
                // still has this m-line at the same index. It is Inactive and Disabled, so
                // GatherCandidates skips it and sends to it throw or return -1.
                if (mediaStream == null)
                {
                    mediaStream = new ICEMediaStream(ServerAddresses, remoteMediaStream.MediaFormats, remoteMediaStream.SdpMediaType, remoteMediaStream.Protocol, remoteMediaStream.RtpMode, Direction.Inactive, remoteMediaStream.EncryptionModes, remoteMediaStream.EncryptionRole, remoteMediaStream.OfferDtls, remoteMediaStream.MultiplexRtpRtcp, remoteMediaStream.SctpProtocol, remoteMediaStream.SctpChannelCount, remoteMediaStream.SctpPort, remoteMediaStream.SctpMaxMessageSize, remoteMediaStream.SynchronizationSource, remoteMediaStream.Index, remoteMediaStream.SendNackBufferLength);
                    mediaStream.Disabled = true;
                    Log.WarnFormat("Remote offer contained an unexpected {0} stream.", new string[] { mediaStream.SdpMediaType });
                }

                // The peer's ICE credentials and cname from this m-line are stored on the stream.
                // DoICE may later overwrite them from session-level attributes.
                mediaStream.PeerCname = remoteMediaStream.Cname;
                mediaStream.PeerUsername = remoteMediaStream.Username;
                mediaStream.PeerPassword = remoteMediaStream.Password;

                UpdateMediaStreamProps(mediaStream);
                SetMediaStreamCallbacks(mediaStream);

                // The same certificate rule as in the constructor: one certificate, created or
                // regenerated once, is shared by every DTLS stream.
                if (mediaStream.OfferDtls)
                {
                    if (DtlsCertificate == null)
                    {
                        Log.Info("Generating DTLS certificate...");
                        DtlsCertificate = Certificate.GenerateCertificate();
                        Log.Info("DTLS certificate has been generated.");

                    }
                    else
                    {
                        // regenerate if necessary
                        if (DtlsCertificate.IsExpiring && DtlsCertificate.AutoRegenerate)
                        {
                            DtlsCertificate.Regenerate();
                        }
                    }

                    mediaStream.DtlsCertificate = DtlsCertificate;
                    mediaStream.DtlsCipherSuites = DtlsCipherSuites;
                    mediaStream.DtlsServerMinVersion = DtlsServerMinVersion;
                    mediaStream.DtlsServerMaxVersion = DtlsServerMaxVersion;
                    mediaStream.DtlsClientVersion = DtlsClientVersion;
                }

                // Uses the negotiated useDtls rather than the stream's own OfferDtls. For the
                // disabled fallback this is false.
                mediaStream.InitializeEncryption(useDtls);

                // For each crypto suite offered by both sides, our attribute takes the remote tag,
                // so the answer refers to the offer's crypto line by its tag, as SDES answers do.
                if (remoteMediaStream.CryptoAttributes != null && mediaStream.CryptoAttributes != null)
                {
                    foreach (SDPCryptoAttribute remoteCryptoAttribute in remoteMediaStream.CryptoAttributes)
                    {
                        foreach (SDPCryptoAttribute ourCryptoAttribute in mediaStream.CryptoAttributes)
                        {
                            if (remoteCryptoAttribute.CryptoSuite == ourCryptoAttribute.CryptoSuite)
                            {
                                ourCryptoAttribute.Tag = remoteCryptoAttribute.Tag;
                            }
                        }
                    }
                }

                // Streams are appended in remote m-line order, so returned index i corresponds to
                // offered m-line i.
                mediaStreams.Add(mediaStream);
            }

            return mediaStreams.ToArray();
        }

        /// <summary>
        /// Called by every private setter. It covers the negotiated streams and the desired ones,
        /// which are null during the start of construction. That is allowed by the null check
        /// below.
        /// </summary>
        private void UpdateMediaStreamProps()
        {
            UpdateMediaStreamProps(MediaStreams);
            UpdateMediaStreamProps(DesiredMediaStreams);
        }

        private void UpdateMediaStreamProps(ICEMediaStream[] mediaStreams)
        {
            if (mediaStreams != null)
            {
                foreach (ICEMediaStream mediaStream in mediaStreams)
                {
                    UpdateMediaStreamProps(mediaStream);
                }
            }
        }

        /// <summary>
        /// Copies every agent-wide setting onto one stream and then lets the stream pass them on to
        /// its components. PrivateIPAddresses is not among them, because it is used only in
        /// GatherCandidates.
        /// </summary>
        private void UpdateMediaStreamProps(ICEMediaStream mediaStream)
        {
            mediaStream.Role = Role;
            mediaStream.SuppressPrivateCandidates = SuppressPrivateCandidates;
            mediaStream.SuppressPublicCandidates = SuppressPublicCandidates;
            mediaStream.SuppressRelayCandidates = SuppressRelayCandidates;
            mediaStream.KeepAliveInterval = KeepAliveInterval;
            mediaStream.DeadStreamTimeout = DeadStreamTimeout;
            mediaStream.Cname = GeneratedCname;
            mediaStream.Username = GeneratedUsername;
            mediaStream.Password = GeneratedPassword;
            mediaStream.TieBreaker = TieBreaker;
            mediaStream.DisableAutomaticReports = DisableAutomaticReports;
            mediaStream.PublicIPAddresses = PublicIPAddresses;
            mediaStream.VirtualAdapters = VirtualAdapters;
            mediaStream.UpdateComponentProps();
        }

        /// <summary>
        /// Wires every stream notification to the agent's handlers. SetComponentCallbacks is called
        /// last, after the stream's own callbacks are set.
        /// </summary>
        private void SetMediaStreamCallbacks(ICEMediaStream mediaStream)
        {
            mediaStream.OnDeadStream = ProcessDeadStream;
            mediaStream.OnRelayFailure = ProcessRelayFailure;
            mediaStream.OnSTUNRequest = ProcessSTUNRequest;
            mediaStream.OnRTPPacket = ProcessRTPPacket;
            mediaStream.OnRTCPPackets = ProcessRTCPPackets;
            mediaStream.OnSCTPMessage = ProcessSCTPMessage;
            mediaStream.OnLocalCandidate = ProcessLocalCandidate;
            mediaStream.OnPeerClose = ProcessPeerClose;
            mediaStream.OnDTLSFinished = ProcessDTLSFinished;
            mediaStream.OnSCTPFinished = ProcessSCTPFinished;
            mediaStream.OnDTLSRemoteCertificate = ProcessDTLSRemoteCertificate;
            mediaStream.OnSendRTCPPackets = ProcessSendRTCPPackets;

            mediaStream.SetComponentCallbacks();
        }

        /// <summary>
        /// The Process methods below adapt the stream callback signatures to the agent's Raise
        /// methods. The Raise methods do the queuing, state checks and event dispatch.
        /// </summary>
        private void ProcessDeadStream(ICEMediaStream mediaStream)
        {
            RaiseDeadStream(mediaStream);
        }

        private void ProcessRelayFailure(ICEMediaStream mediaStream)
        {
            RaiseRelayFailure(mediaStream);
        }

        /// <summary>
        /// An incoming connectivity check can add a peer-reflexive candidate or a triggered pair,
        /// and as the controlled side it can nominate a pair.
        /// </summary>
        private void ProcessSTUNRequest(STUNMessage request, ICECandidate localCandidate, TransportAddress remoteAddress, bool relayed)
        {
            UpdateCandidatePair(request, localCandidate, remoteAddress, relayed);
        }

        private void ProcessRTPPacket(RTPPacket packet, ICECandidate localCandidate, TransportAddress remoteAddress, ICEMediaFormat mediaFormat, ICEMediaStream mediaStream)
        {
            RaisePeerRTPPacket(packet, localCandidate, remoteAddress, mediaFormat, mediaStream);
        }

        private void ProcessRTCPPackets(RTCPPacket[] packets, ICECandidate localCandidate, TransportAddress remoteAddress, ICEMediaStream mediaStream)
        {
            RaisePeerRTCPPackets(packets, localCandidate, remoteAddress, mediaStream);
        }

        private void ProcessSCTPMessage(SCTPMessage message, int channelIndex, ICEMediaStream mediaStream)
        {
            RaisePeerSCTPMessage(message, channelIndex, mediaStream);
        }

        private void ProcessSendRTCPPackets(RTCPPacket[] packets, ICEMediaStream mediaStream)
        {
            RaiseSendRTCP(mediaStream, packets);
        }

        private void ProcessLocalCandidate(ICECandidate candidate)
        {
            RaiseLocalCandidate(candidate);
        }

        private void ProcessPeerClose(string reason)
        {
            RaisePeerClose(reason);
        }

        /// <summary>
        /// Finishing a DTLS handshake or SCTP setup can be the last step missing, so the agent
        /// re-checks whether ICE can conclude.
        /// </summary>
        private void ProcessDTLSFinished()
        {
            ConcludeProcessing();
        }

        private void ProcessSCTPFinished()
        {
            ConcludeProcessing();
        }

        private void ProcessDTLSRemoteCertificate(byte[] remoteCertificate)
        {
            RaiseRemoteCertificate(remoteCertificate);
        }

        /// <summary>
        /// Offering side: applies the answer to our streams by position. A different m-line count
        /// throws, which Accept reports through OnFailure. Each stream takes the answer's disabled
        /// flag, fingerprint and credentials, drops modes and formats the answer lacks, and
        /// resolves a Default encryption role.
        /// </summary>
        private void ProcessAnsweredMediaStreams(ICEMediaStream[] remoteMediaStreams)
        {
            if (_MediaStreams.Count != remoteMediaStreams.Length)
            {
                throw new Exception("Answer contained an unexpected number of media streams.");
            }

            for (int i = 0; i < remoteMediaStreams.Length; i++)
            {
                ICEMediaStream remoteMediaStream = remoteMediaStreams[i];
                ICEMediaStream mediaStream = _MediaStreams[i];

                // set disabled

                mediaStream.Disabled = remoteMediaStream.Disabled;

                // set remote fingerprint if needed

                mediaStream.SetRemoteFingerprintAttribute(remoteMediaStream.FingerprintAttribute);

                // set peer info

                mediaStream.PeerCname = remoteMediaStream.Cname;
                mediaStream.PeerUsername = remoteMediaStream.Username;
                mediaStream.PeerPassword = remoteMediaStream.Password;

                if (mediaStream.Disabled)
                {
                    Log.WarnFormat("Remote answer contained a disabled {0} stream.", new string[] { mediaStream.SdpMediaType });
                }

                // only remove unsupported encryption modes

                foreach (EncryptionMode mediaStreamEncryptionMode in mediaStream.EncryptionModes)
                {
                    // A local mode is kept only if the answer lists the same mode. Modes found in
                    // the answer are left untouched.
                    bool encryptionModeFound = false;
                    foreach (EncryptionMode remoteMediaStreamEncryptionMode in remoteMediaStream.EncryptionModes)
                    {
                        if (mediaStreamEncryptionMode == remoteMediaStreamEncryptionMode)
                        {
                            encryptionModeFound = true;
                            break;
                        }
                    }

                    if (!encryptionModeFound)
                    {
                        mediaStream.RemoveEncryptionMode(mediaStreamEncryptionMode);
                    }
                }

                // only remove unsupported media formats

                foreach (ICEMediaFormat mediaFormat in mediaStream.MediaFormats)
                {
                    // Unlike the matching on the answering side, the payload type must also match.
                    // For example, a local opus at payload 111 is removed if the answer lists opus
                    // at 109.
                    bool mediaFormatFound = false;
                    foreach (ICEMediaFormat remoteMediaFormat in remoteMediaStream.MediaFormats)
                    {
                        if (mediaFormat.EncodingName.ToLower() == remoteMediaFormat.EncodingName.ToLower()
                            && mediaFormat.ClockRate == remoteMediaFormat.ClockRate
                            && mediaFormat.EncodingParameters == remoteMediaFormat.EncodingParameters
                            && mediaFormat.RtpPayloadType == remoteMediaFormat.RtpPayloadType)
                        {
                            mediaFormatFound = true;
                            break;
                        }
                    }

                    if (!mediaFormatFound)
                    {
                        mediaStream.RemoveMediaFormat(mediaFormat);
                    }
                }

                // update encryption if necessary

                if (mediaStream.EncryptionRole == EncryptionRole.Default)
                {
                    // Only a Default role is resolved here. The value passed depends only on
                    // whether the answer declared Passive.
                    if (remoteMediaStream.EncryptionRole == EncryptionRole.Passive)
                    {
                        mediaStream.UpdateEncryption(false);
                    }
                    else
                    {
                        mediaStream.UpdateEncryption(true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the candidate has no media index, when it is only queued because the
        /// remote SDP is not processed yet, or when PerformAddRemoteCandidate rejects it. A queued
        /// candidate is still applied later.
        /// </summary>
        public bool AddRemoteCandidate(Candidate candidate)
        {
            if (!candidate.SdpMediaIndex.HasValue)
            {
                Log.Error("Candidate received without media index.");
                return false;
            }

            if (!ReadyForRemoteCandidates)
            {
                lock (RemoteCandidateQueueLock)
                {
                    if (!ReadyForRemoteCandidates)
                    {
                        RemoteCandidateQueue.Add(candidate);
                        return false;
                    }
                }
            }

            // The attribute string is parsed here. A malformed string throws to the caller instead
            // of returning false.
            return PerformAddRemoteCandidate(candidate.SdpMediaIndex.Value, (SDPCandidateAttribute)SDPAttribute.Parse(candidate.SdpCandidateAttribute));
        }

        /// <summary>
        /// Returns true only when the candidate was added to a component. Indexes past the stream
        /// list, non-UDP transports and component IDs greater than the stream's component count are
        /// logged and rejected.
        /// </summary>
        private bool PerformAddRemoteCandidate(int sdpMediaIndex, SDPCandidateAttribute sdpCandidateAttribute)
        {
            if (sdpMediaIndex >= _MediaStreams.Count)
            {
                Log.Error("Candidate received with invalid media index.");
                return false;
            }
            ICEMediaStream mediaStream = _MediaStreams[sdpMediaIndex];
            if (sdpCandidateAttribute.Protocol.ToLower() != "udp")
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Could not add SDP candidate '{0}' for {1} stream. Non-UDP candidates are not supported.", new string[] { sdpCandidateAttribute.ToString(), mediaStream.SdpMediaType });
                }
                return false;
            }
            if (sdpCandidateAttribute.ComponentId > mediaStream.Components.Length)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Could not add SDP candidate '{0}' for {1} stream. Component with index {2} does not exist.", new string[] { sdpCandidateAttribute.ToString(), mediaStream.SdpMediaType, sdpCandidateAttribute.ComponentId.ToString() });
                }
                return false;
            }

            // Component IDs start at 1, so ID 1 (RTP) is Components[0] and ID 2 (RTCP) is
            // Components[1].
            ICEComponent component = mediaStream.Components[sdpCandidateAttribute.ComponentId - 1];
            ICECandidate iceCandidate = ICECandidate.FromSDPCandidateAttribute(sdpCandidateAttribute, component);
            // The candidate gets the peer credentials known at this point. GetWaitingCandidatePair
            // writes them again before each check, since DoICE may replace them later.
            iceCandidate.Cname = mediaStream.PeerCname;
            iceCandidate.Username = mediaStream.PeerUsername;
            iceCandidate.Password = mediaStream.PeerPassword;

            component.AddRemoteCandidate(iceCandidate);
            return true;
        }

        // Other

        private void GatherCandidatesEarly(DoubleAction<ICECandidate[], SDPMessage> callback, SDPMessage sdpMessage)
        {
            // The timer starts before gathering, so EarlyCandidatesTimeout counts from the
            // request. Whatever has arrived when it fires goes into the SDP, and later candidates
            // stay in EarlyCandidateResults.
            GatherCandidatesEarlyCallback = callback;
            EarlyCandidatesTimer = new TimeoutTimer(GatherCandidatesEarlyTimeout, sdpMessage);
            EarlyCandidatesTimer.Start(EarlyCandidatesTimeout);
            GatherCandidates();
        }

        /// <summary>
        /// Takes a snapshot under the lock, then calls back outside it so SDP building does not
        /// block gathering threads that add results.
        /// </summary>
        private void GatherCandidatesEarlyTimeout(object state)
        {
            SDPMessage sdpMessage = (SDPMessage)state;
            ICECandidate[] candidateResults;
            lock (EarlyCandidateResultsLock)
            {
                candidateResults = EarlyCandidateResults.ToArray();
            }
            GatherCandidatesEarlyCallback(candidateResults, sdpMessage);
        }

        /// <summary>
        /// Chooses the local addresses in this order: PrivateIPAddresses when non-empty, otherwise
        /// VirtualAdapters when set, otherwise enumerated IPv6 and IPv4 adapters. OnLocalAddresses
        /// may replace the result before each enabled stream discovers its candidates. Any
        /// exception is only logged, and the agent continues without those candidates.
        /// </summary>
        private void GatherCandidates()
        {
            try
            {
                ICELocalAddress[] localAddresses = null;

                // get local addresses

                if (PrivateIPAddresses == null || PrivateIPAddresses.Length == 0)
                {
                    if (VirtualAdapters == null)
                    {
                        ICELocalAddress[] localIPv6Addresses = LocalNetwork.GetLocalAddresses(AddressType.IPv6);
                        ICELocalAddress[] localIPv4Addresses = LocalNetwork.GetLocalAddresses(AddressType.IPv4);
                        // IPv6 addresses are placed before IPv4 ones. For 2 IPv6 and 3 IPv4
                        // addresses the array has 5 entries, with IPv4 at indexes 2 to 4.
                        localAddresses = new ICELocalAddress[localIPv6Addresses.Length + localIPv4Addresses.Length];
                        int index = 0;
                        foreach (ICELocalAddress localIPv6Address in localIPv6Addresses)
                        {
                            localAddresses[index++] = localIPv6Address;
                        }
                        foreach (ICELocalAddress localIPv4Address in localIPv4Addresses)
                        {
                            localAddresses[index++] = localIPv4Address;
                        }

                        // check for local addresses that are on the same subnets as server addresses

                        foreach (ICELocalAddress localAddress in localAddresses)
                        {
                            // Only a log entry is written. Addresses on the same subnet as a
                            // server are still used.
                            foreach (TransportAddress serverAddress in ServerAddresses)
                            {
                                if (localAddress.IsLocalAddress(serverAddress.IPAddress) && localAddress.IPAddress != serverAddress.IPAddress)
                                {
                                    Log.ErrorFormat("Local address {0} and server address {1} appear to be on the same local network. STUN (and TURN) servers should reside on public networks separate from peer networks.", new string[] { localAddress.IPAddress, serverAddress.IPAddress });
                                }
                            }
                        }
                    }
                    else
                    {
                        // create local addresses based on virtual adapters
                        localAddresses = new ICELocalAddress[VirtualAdapters.Length];
                        for (int i = 0; i < VirtualAdapters.Length; i++)
                        {
                            // Every virtual adapter gets the same fixed subnet mask and the same
                            // third argument. Only the IP address comes from the adapter.
                            localAddresses[i] = new ICELocalAddress(VirtualAdapters[i].IPAddress, "255.255.255.0", 1000000000);
                        }
                    }
                }
                else
                {
                    // create local addresses from user-supplied array
                    localAddresses = new ICELocalAddress[PrivateIPAddresses.Length];
                    for (int i = 0; i < PrivateIPAddresses.Length; i++)
                    {
                        // User-supplied private addresses carry no mask, so they have no subnet
                        // information.
                        localAddresses[i] = new ICELocalAddress(PrivateIPAddresses[i], null, 0);
                    }
                }

                // give the developer a chance to modify the local addresses
                localAddresses = RaiseLocalAddresses(localAddresses);

                if (Log.IsDebugEnabled)
                {
                    foreach (ICELocalAddress localAddress in localAddresses)
                    {
                        Log.DebugFormat("Discovered local address {0}.", new string[] { localAddress.ToString() });
                    }
                }

                // Disabled streams, such as unmatched offered m-lines, gather nothing.
                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    if (!mediaStream.Disabled)
                    {
                        mediaStream.DiscoverCandidates(localAddresses, TurnUsernames, TurnRealms, TurnPasswords);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not discover candidates.", ex);
            }
        }

        /// <summary>
        /// Starts ICE once. The state guard makes a second caller return at once. In early mode
        /// gathering already ran in Create. Session-level SDP attributes override the per-stream
        /// peer cname, ufrag and password for every stream. Each stream is then initialised from
        /// its remote m-line, check lists are set to Running and the check thread starts. Any
        /// failure raises OnDown.
        /// </summary>
        private void DoICE()
        {
            lock (StateLock)
            {
                if (State != ICEAgentState.Inactive) return;
                State = ICEAgentState.Running;
            }

            if (!EarlyCandidates)
            {
                GatherCandidates();
            }

            try
            {
                // session attributes apply to all media streams

                foreach (SDPAttribute attribute in AcceptMessage.SessionAttributes)
                {
                    // A session-level ssrc cname attribute is applied as the peer cname of every
                    // stream.
                    if (attribute is SDPSsrcAttribute)
                    {
                        SDPSsrcAttribute ssrcAttribute = (SDPSsrcAttribute)attribute;
                        if (ssrcAttribute.AttributeName == "cname")
                        {
                            string cname = ssrcAttribute.AttributeValue;
                            foreach (ICEMediaStream mediaStream in _MediaStreams)
                            {
                                mediaStream.PeerCname = cname;
                            }
                        }
                    }
                    else if (attribute is SDPIceUfragAttribute)
                    {
                        string username = ((SDPIceUfragAttribute)attribute).Ufrag;
                        foreach (ICEMediaStream mediaStream in _MediaStreams)
                        {
                            mediaStream.PeerUsername = username;
                        }
                    }
                    else if (attribute is SDPIcePasswordAttribute)
                    {
                        string password = ((SDPIcePasswordAttribute)attribute).Password;
                        foreach (ICEMediaStream mediaStream in _MediaStreams)
                        {
                            mediaStream.PeerPassword = password;
                        }
                    }
                }

                // assume that the media streams stay in the same order

                List<ICEMediaStream> mediaStreams = new List<ICEMediaStream>();
                int i = 0;
                foreach (SDPMediaDescription mediaDescription in AcceptMessage.MediaDescriptions)
                {
                    // The remote streams are rebuilt with their m-line position as index, matching
                    // _MediaStreams by position.
                    mediaStreams.Add(ICEMediaStream.FromSDPMediaDescription(mediaDescription, AcceptMessage, ServerAddresses, i++, 0));
                }

                // make sure that our offered media streams (local) match the (remote) answer

                if (_MediaStreams.Count != mediaStreams.Count)
                {
                    throw new Exception("Remote answer had an incompatible number of stream descriptions.");
                }
                // Each local stream takes the remote data for the same m-line position. A
                // different count throws above and ends in OnDown.
                for (i = 0; i < _MediaStreams.Count; i++)
                {
                    // update the media streams
 
                    _MediaStreams[i].Initialize(mediaStreams[i]);
                }

                // set components to running

                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    foreach (ICEComponent component in mediaStream.Components)
                    {
                        // Check lists are set to Running before the thread starts, because
                        // GetWaitingCandidatePair looks only at running lists.
                        component.CheckList.State = ICECheckListState.Running;
                    }
                }

                // start the check thread, this begins the SendCheck loop

                CheckThread.Start();

                // PeerReady and the flush share the lock with RaiseLocalCandidate, so candidates
                // queued before this point go out in arrival order and later ones are raised
                // directly.
                lock (PeerReadyLock)
                {
                    PeerReady = true;
                    foreach (ICELocalCandidateArgs localCandidateArgs in CandidateArgsQueue)
                    {
                        ProcessCandidate(localCandidateArgs.Candidate);
                    }
                    CandidateArgsQueue.Clear();
                }
            }
            catch (Exception ex)
            {
                RaiseDown(string.Format("ICE processing failed. {0}", ex.Message), false, false);
            }
        }

        /// <summary>
        /// Returns the first Waiting pair with complete peer credentials, in stream, component and
        /// pair order, or null when none exist. Credentials are refreshed from the stream before
        /// testing, and a pair that lacks them stays Waiting and is found on a later call.
        /// </summary>
        internal ICECandidatePair GetWaitingCandidatePair()
        {
            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                foreach (ICEComponent component in mediaStream.Components)
                {
                    // running or completed (agent state is checked elsewhere)
                    if (component.CheckList.State == ICECheckListState.Running)
                    {
                        foreach (ICECandidatePair check in component.CheckList.CandidatePairs)
                        {
                            if (check.State == ICECandidatePairState.Waiting)
                            {
                                // assign peer credentials

                                check.RemoteCandidate.Cname = mediaStream.PeerCname;
                                check.RemoteCandidate.Username = mediaStream.PeerUsername;
                                check.RemoteCandidate.Password = mediaStream.PeerPassword;

                                if (check.RemoteCandidate.Username != null && check.RemoteCandidate.Password != null)
                                {
                                    return check;
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Called by the check thread, by DTLS and SCTP completion and by nomination. It returns
        /// while any running check list lacks a nominated valid pair, or any DTLS or SCTP setup is
        /// running. It then fails on check, DTLS or SCTP failure, in that order. Otherwise it
        /// brings the agent up once and flushes queued peer events.
        /// </summary>
        internal void ConcludeProcessing()
        {
            // the check process is running if:
            // running components (valid list) that are not nominated

            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                foreach (ICEComponent component in mediaStream.Components)
                {
                    if (component.CheckList.State == ICECheckListState.Running
                        && !component.ValidList.HasNominated)
                    {
                        return;
                    }
                }
            }

            // running dtls client handshake if:
            // running dtls handshake on any component

            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                if (mediaStream.UseDtls)
                {
                    foreach (ICEComponent component in mediaStream.Components)
                    {
                        if (component.DtlsState == ICEDtlsHandshakeState.Running)
                        {
                            return;
                        }
                    }
                }
            }

            // running sctp initialization if:
            // running sctp initialization on any component

            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                if (mediaStream.Protocol == StreamProtocol.Sctp)
                {
                    foreach (ICEComponent component in mediaStream.Components)
                    {
                        if (component.SctpState == ICESctpInitializationState.Running)
                        {
                            return;
                        }
                    }
                }
            }

            // stop if failed

            lock (StateLock)
            {
                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    foreach (ICEComponent component in mediaStream.Components)
                    {
                        if (component.CheckList.State == ICECheckListState.Failed)
                        {
                            // Any failed check list marks the agent Failed. A running list without
                            // a nomination has already caused an early return above.
                            State = ICEAgentState.Failed;
                        }
                    }
                }

                if (State == ICEAgentState.Failed)
                {
                    RaiseDown("One or more media streams failed to initialize.", false, false);
                    return;
                }

                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    if (mediaStream.UseDtls)
                    {
                        foreach (ICEComponent component in mediaStream.Components)
                        {
                            if (component.DtlsState == ICEDtlsHandshakeState.Failed)
                            {
                                State = ICEAgentState.Failed;
                            }
                        }
                    }
                }

                if (State == ICEAgentState.Failed)
                {
                    RaiseDown("One or more media streams failed to complete DTLS handshake.", false, false);
                    return;
                }

                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    if (mediaStream.Protocol == StreamProtocol.Sctp)
                    {
                        foreach (ICEComponent component in mediaStream.Components)
                        {
                            if (component.SctpState == ICESctpInitializationState.Failed)
                            {
                                State = ICEAgentState.Failed;
                            }
                        }
                    }
                }

                if (State == ICEAgentState.Failed)
                {
                    RaiseDown("One or more media streams failed to complete SCTP initialization.", false, false);
                    return;
                }

                // Only the first caller to get this far continues, so OnUp, the flush and the
                // final timer happen once.
                if (State == ICEAgentState.Completing || State == ICEAgentState.Completed) return;

                Log.Debug("Concluding ICE processing...");
                try
                {
                    // The flush runs while StateLock is held. Raise methods that arrive now wait
                    // for the lock, then see Completing and deliver directly, after everything
                    // queued before them.
                    State = ICEAgentState.Completing;
                    RaiseUp();

                    // flush queued events

                    foreach (ICEPeerRTPPacketArgs peerRTPPacketArgs in PeerRTPPacketArgsQueue)
                    {
                        ProcessPeerRTPPacket(peerRTPPacketArgs.Packet, peerRTPPacketArgs.LocalCandidate, peerRTPPacketArgs.RemoteAddress, peerRTPPacketArgs.MediaFormat, peerRTPPacketArgs.MediaStream);
                    }
                    PeerRTPPacketArgsQueue.Clear();

                    foreach (ICEPeerRTCPPacketsArgs peerRTCPPacketsArgs in PeerRTCPPacketsArgsQueue)
                    {
                        ProcessPeerRTCPPackets(peerRTCPPacketsArgs.Packets, peerRTCPPacketsArgs.LocalCandidate, peerRTCPPacketsArgs.RemoteAddress, peerRTCPPacketsArgs.MediaStream);
                    }
                    PeerRTCPPacketsArgsQueue.Clear();

                    foreach (ICEPeerSCTPMessageArgs peerSCTPMessageArgs in PeerSCTPMessageArgsQueue)
                    {
                        ProcessPeerSCTPMessage(peerSCTPMessageArgs.Message, peerSCTPMessageArgs.ChannelIndex, peerSCTPMessageArgs.MediaStream);
                    }
                    PeerSCTPMessageArgsQueue.Clear();

                    foreach (ICEPeerCloseArgs peerCloseArgs in PeerCloseArgsQueue)
                    {
                        ProcessPeerCloseArgs(peerCloseArgs.Reason);
                    }
                    PeerCloseArgsQueue.Clear();

                    // final processing

                    Log.Debug("Setting timeout for final processing...");
                    // FinalProcessing runs after a 500 ms delay on the timer. Until then checks
                    // continue and the active pair is not locked.
                    new TimeoutTimer(FinalProcessing, null).Start(500);
                }
                catch (Exception ex)
                {
                    Log.Fatal("Could not conclude ICE processing.", ex);
                }
            }
        }

        /// <summary>
        /// Does nothing unless State is still Completing, which is not the case after a disconnect
        /// or failure. It stops the checks, marks every check list Completed, locks each
        /// component's active pair and starts keep-alives on it.
        /// </summary>
        private void FinalProcessing(object state)
        {
            lock (StateLock)
            {
                if (State != ICEAgentState.Completing) return;
                Log.Debug("Stopping threads...");
                State = ICEAgentState.Completed;
                CheckThread.Stop();

                Log.Debug("Locking active candidate pairs...");
                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    foreach (ICEComponent component in mediaStream.Components)
                    {
                        component.CheckList.State = ICECheckListState.Completed;
                        component.LockActiveCandidatePair();
                        component.ActiveCandidatePair.StartKeepAlive();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the remote IP of the first active pair, in stream and component order, where
        /// either side is server-reflexive or relayed. It returns null when every active pair is
        /// host or peer-reflexive.
        /// </summary>
        private string GetWideRemoteIPAddress()
        {
            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                foreach (ICEComponent component in mediaStream.Components)
                {
                    ICECandidatePair candidatePair = component.ActiveCandidatePair;
                    ICECandidate localCandidate = candidatePair.LocalCandidate;
                    ICECandidate remoteCandidate = candidatePair.RemoteCandidate;
                    if (localCandidate is ICEUdpServerReflexiveCandidate
                        || localCandidate is ICEUdpRelayedCandidate
                        || localCandidate is ICETcpRelayedCandidate
                        || remoteCandidate is ICEUdpServerReflexiveCandidate
                        || remoteCandidate is ICEUdpRelayedCandidate
                        || remoteCandidate is ICETcpRelayedCandidate)
                    {
                        return remoteCandidate.IPAddress;
                    }
                }
            }
            return null;
        }

        // Events

        internal void RaiseDeadStream(ICEMediaStream mediaStream)
        {
            // Disconnect already raises OnDown with the dead-stream flag set. After a clean close
            // the completion handler raises OnDown once more with the same flag.
            Disconnect(new ICEDisconnectArgs(string.Format("Dead stream detected ({0}).", mediaStream.SdpMediaType))
            {
                OnComplete = RaiseDeadStreamComplete
            }, true, false, false);
        }

        internal void RaiseRelayFailure(ICEMediaStream mediaStream)
        {
            // Same pattern as the dead-stream case, but with the relay-failure flag set in both
            // OnDown calls.
            Disconnect(new ICEDisconnectArgs(string.Format("Relay failure detected ({0}).", mediaStream.SdpMediaType))
            {
                OnComplete = RaiseRelayFailureComplete
            }, false, true, false);
        }

        private void RaiseDeadStreamComplete(ICEDisconnectCompleteArgs e)
        {
            if (e.Exception == null)
            {
                RaiseDown(e.Reason, true, false);
            }
        }

        private void RaiseRelayFailureComplete(ICEDisconnectCompleteArgs e)
        {
            if (e.Exception == null)
            {
                RaiseDown(e.Reason, false, true);
            }
        }

        /// <summary>
        /// In early mode candidates are never queued here, because ProcessCandidate collects them
        /// for the SDP. Otherwise they wait in CandidateArgsQueue until DoICE sets PeerReady.
        /// </summary>
        internal void RaiseLocalCandidate(ICECandidate candidate)
        {
            if (!PeerReady && !EarlyCandidates)
            {
                lock (PeerReadyLock)
                {
                    if (!PeerReady)
                    {
                        CandidateArgsQueue.Add(new ICELocalCandidateArgs { Candidate = candidate });
                        return;
                    }
                }
            }
            ProcessCandidate(candidate);
        }

        /// <summary>
        /// Early mode only collects candidates for the SDP written when the timer fires. Candidates
        /// arriving after that are collected but never raised. In normal mode each one goes out
        /// through OnCandidate.
        /// </summary>
        private void ProcessCandidate(ICECandidate candidate)
        {
            if (EarlyCandidates)
            {
                lock (EarlyCandidateResultsLock)
                {
                    EarlyCandidateResults.Add(candidate);
                }
            }
            else
            {
                RaiseCandidate(candidate.ToCandidate());
            }
        }

        /// <summary>
        /// Handles an incoming check request. It finds the remote candidate by address, or learns a
        /// peer-reflexive one with the priority from the request. It reuses an existing pair, or
        /// adds the new pair as Waiting so the check thread will send a triggered check. As the
        /// controlled side with USE-CANDIDATE present, it nominates a pair that has already
        /// succeeded.
        /// </summary>
        internal void UpdateCandidatePair(STUNMessage request, ICECandidate localCandidate, TransportAddress remoteAddress, bool relayed)
        {
            // The local candidate's MediaStreamIndex and 1-based ComponentId locate the stream and
            // the component that received the request.
            ICEMediaStream mediaStream = MediaStreams[localCandidate.MediaStreamIndex];
            ICEComponent component = mediaStream.Components[localCandidate.ComponentId - 1];

            // find a matching remote candidate

            ICECandidate remoteCandidate = component.CheckList.FindMatchingRemoteCandidate(remoteAddress.IPAddress, remoteAddress.Port);

            if (remoteCandidate == null)
            {
                // remote peer reflexive candidate
                // don't learn peer reflexive candidates with private ip addresses from relayed connections

                if (TransportAddress.IsPrivate(remoteAddress.IPAddress) && relayed)
                {
                    if (Log.IsWarnEnabled)
                    {
                        Log.WarnFormat("Check request discarded from {0} to {1} for {2} stream. Potential peer-reflexive candidate had a private IP address. (Is the TURN server on the same network as the local client?)", new string[] { remoteAddress.ToString(), localCandidate.ToString(), localCandidate.SdpMediaType });
                    }
                    return;
                }

                ICEUdpPeerReflexiveCandidate udpPeerReflexiveCandidate = new ICEUdpPeerReflexiveCandidate(remoteAddress.IPAddress, remoteAddress.Port, component.Id, component.SdpMediaType, component.MediaStreamIndex, (ICEUdpCandidate)localCandidate);
                // The peer-reflexive candidate takes the PRIORITY attribute from the request, as
                // ICE requires for learned candidates.
                udpPeerReflexiveCandidate.Priority = request.GetPriority().Priority;
                udpPeerReflexiveCandidate.Cname = mediaStream.PeerCname;
                udpPeerReflexiveCandidate.Username = mediaStream.PeerUsername;
                udpPeerReflexiveCandidate.Password = mediaStream.PeerPassword;

                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Learned new remote peer reflexive candidate {0} for {1} stream.", new string[] { udpPeerReflexiveCandidate.ToString(), component.SdpMediaType });
                }

                remoteCandidate = udpPeerReflexiveCandidate;
            }

            // create candidate pair

            ICECandidatePair candidatePair = new ICECandidatePair(localCandidate, remoteCandidate);
            candidatePair.KeepAliveInterval = KeepAliveInterval;
            // Pair priority depends on whether this agent is controlling or controlled, so the
            // role is given when the pair is built.
            candidatePair.AssignPriority(Role);

            // find a matching candidate pair, if already being checked

            ICECandidatePair existingCandidatePair = component.CheckList.FindMatchingCandidatePair(candidatePair);
            // An equal pair already in the check list is reused, so the nomination below acts on
            // the pair the check thread is working on.
            if (existingCandidatePair != null)
            {
                candidatePair = existingCandidatePair;
            }
            else
            {
                candidatePair.State = ICECandidatePairState.Waiting;
                component.CheckList.AddCandidatePair(candidatePair);
            }

            // check for USE-CANDIDATE as controlled agent

            if (Role == ICEAgentRole.Controlled && request.GetUseCandidate() != null)
            {
                // if candidate pair is already successful, then set valid list to nominated and conclude
                // otherwise note the the use candidate attribute is present

                if (candidatePair.State == ICECandidatePairState.Succeeded)
                {
                    // The pair already succeeded, so its valid pair is nominated now and the agent
                    // re-checks whether every component is done. Otherwise UseCandidateReceived
                    // records the request for when the check succeeds.
                    candidatePair.ValidPair.Nominated = true;
                    candidatePair.ValidPair.LocalCandidate.OnNominatedPairFound();
                    ConcludeProcessing();
                }
                else
                {
                    candidatePair.UseCandidateReceived = true;
                }
            }
        }

        /// <summary>
        /// Packets that arrive before State reaches Completing are queued under StateLock and
        /// delivered by ConcludeProcessing. Later ones are delivered directly outside the lock.
        /// </summary>
        internal void RaisePeerRTPPacket(RTPPacket packet, ICECandidate localCandidate, TransportAddress remoteAddress, ICEMediaFormat mediaFormat, ICEMediaStream mediaStream)
        {
            lock (StateLock)
            {
                if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
                {
                    PeerRTPPacketArgsQueue.Add(new ICEPeerRTPPacketArgs() { Packet = packet, LocalCandidate = localCandidate, RemoteAddress = remoteAddress, MediaStream = mediaStream, MediaFormat = mediaFormat });
                    return;
                }
            }

            ProcessPeerRTPPacket(packet, localCandidate, remoteAddress, mediaFormat, mediaStream);
        }

        /// <summary>
        /// A null packet is dropped, both for queued and for direct delivery.
        /// </summary>
        private void ProcessPeerRTPPacket(RTPPacket packet, ICECandidate localCandidate, TransportAddress remoteAddress, ICEMediaFormat mediaFormat, ICEMediaStream mediaStream)
        {
            if (packet != null)
            {
                RaiseReceiveRTP(mediaStream, mediaFormat, packet);
            }
        }

        /// <summary>
        /// Same queuing rule as RTP. A null packet array is dropped when delivered.
        /// </summary>
        internal void RaisePeerRTCPPackets(RTCPPacket[] packets, ICECandidate localCandidate, TransportAddress remoteAddress, ICEMediaStream mediaStream)
        {
            lock (StateLock)
            {
                if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
                {
                    PeerRTCPPacketsArgsQueue.Add(new ICEPeerRTCPPacketsArgs() { Packets = packets, LocalCandidate = localCandidate, RemoteAddress = remoteAddress, MediaStream = mediaStream });
                    return;
                }
            }

            ProcessPeerRTCPPackets(packets, localCandidate, remoteAddress, mediaStream);
        }

        private void ProcessPeerRTCPPackets(RTCPPacket[] packets, ICECandidate localCandidate, TransportAddress remoteAddress, ICEMediaStream mediaStream)
        {
            if (packets != null)
            {
                RaiseReceiveRTCP(mediaStream, packets);
            }
        }

        /// <summary>
        /// Same queuing rule. The channel index is kept with the message for delivery.
        /// </summary>
        internal void RaisePeerSCTPMessage(SCTPMessage message, int channelIndex, ICEMediaStream mediaStream)
        {
            lock (StateLock)
            {
                if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
                {
                    PeerSCTPMessageArgsQueue.Add(new ICEPeerSCTPMessageArgs() { Message = message, ChannelIndex = channelIndex, MediaStream = mediaStream });
                    return;
                }
            }

            ProcessPeerSCTPMessage(message, channelIndex, mediaStream);
        }

        private void ProcessPeerSCTPMessage(SCTPMessage message, int channelIndex, ICEMediaStream mediaStream)
        {
            if (message != null)
            {
                RaiseReceiveSCTP(mediaStream, message, channelIndex);
            }
        }

        /// <summary>
        /// A peer close before the agent is up is held and handled after the queued media, instead
        /// of disconnecting at once.
        /// </summary>
        internal void RaisePeerClose(string reason)
        {
            lock (StateLock)
            {
                if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
                {
                    PeerCloseArgsQueue.Add(new ICEPeerCloseArgs() { Reason = reason });
                    return;
                }
            }

            ProcessPeerCloseArgs(reason);
        }

        private void ProcessPeerCloseArgs(string reason)
        {
            // A null or empty reason becomes a default text, so OnDown and the completion always
            // carry a reason.
            if (string.IsNullOrEmpty(reason)) reason = "Peer closed link.";
            Disconnect(new ICEDisconnectArgs(reason)
            {
                OnComplete = ProcessPeerCloseArgsComplete
            }, false, false, true);
        }

        /// <summary>
        /// OnDown is raised again here only when every stream closed without an exception.
        /// </summary>
        private void ProcessPeerCloseArgsComplete(ICEDisconnectCompleteArgs e)
        {
            if (e.Exception == null)
            {
                RaiseDown(e.Reason, false, false);
            }
        }

        /// <summary>
        /// The remote certificate is passed on at once and is not queued by state.
        /// </summary>
        internal void RaiseRemoteCertificate(byte[] certificate)
        {
            SingleAction<byte[]> handler = OnRemoteCertificate;
            if (handler != null) handler(certificate);
        }

        #region Public

        /// <summary>
        /// Throws when the agent is not up or the stream is disabled. A send failure starts a
        /// disconnect and is then thrown again to the caller. An index out of range throws from the
        /// array.
        /// </summary>
        public void SendSCTP(SendSCTPArgs sendArgs, int mediaIndex)
        {
            if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
            {
                throw new Exception("Media stream is not ready.");
            }
            ICEMediaStream mediaStream = MediaStreams[mediaIndex];
            if (mediaStream.Disabled)
            {
                throw new Exception("Media stream is unsupported by peer.");
            }
            try
            {
                mediaStream.SendSCTP(sendArgs);
            }
            catch (Exception ex)
            {
                Disconnect(new ICEDisconnectArgs(string.Format("Could not send SCTP. {0}", ex.Message)));
                throw ex;
            }
        }

        /// <summary>
        /// Returns the byte count from the stream, or -1 when the agent is not up, the socket is
        /// closed or anything throws. A send exception or closed socket also starts a disconnect.
        /// The payload type is written into the caller's packet before sending.
        /// </summary>
        public int SendRTP(RTPPacket packet, byte payloadType, int mediaIndex)
        {
            if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
            {
                return -1;
            }
            try
            {
                ICEMediaStream mediaStream = MediaStreams[mediaIndex];
                if (mediaStream != null)
                {
                    if (mediaStream.Disabled)
                    {
                        throw new Exception("Cannot send. Media stream is unsupported by peer.");
                    }
                    packet.PayloadType = payloadType;
                    try
                    {
                        int bytesSent = mediaStream.SendRTP(packet);
                        if (bytesSent == ICEMediaStream.SocketClosed)
                        {
                            Disconnect(new ICEDisconnectArgs("Could not send RTP. Socket closed."));
                            bytesSent = -1;
                        }
                        return bytesSent;
                    }
                    catch (Exception ex)
                    {
                        Disconnect(new ICEDisconnectArgs(string.Format("Could not send RTP. {0}", ex.Message)));
                    }
                }
            }
            catch {}
            return -1;
        }

        /// <summary>
        /// Same contract as SendRTP, without setting a payload type.
        /// </summary>
        public int SendRTCP(RTCPPacket[] packets, int mediaIndex)
        {
            if (State != ICEAgentState.Completing && State != ICEAgentState.Completed)
            {
                return -1;
            }
            try
            {
                ICEMediaStream mediaStream = MediaStreams[mediaIndex];
                if (mediaStream != null)
                {
                    if (mediaStream.Disabled)
                    {
                        throw new Exception("Cannot send. Media stream is unsupported by peer.");
                    }
                    try
                    {
                        int bytesSent = mediaStream.SendRTCP(packets);
                        if (bytesSent == ICEMediaStream.SocketClosed)
                        {
                            Disconnect(new ICEDisconnectArgs("Could not send RTCP. Socket closed."));
                            bytesSent = -1;
                        }
                        return bytesSent;
                    }
                    catch (Exception ex)
                    {
                        Disconnect(new ICEDisconnectArgs(string.Format("Could not send RTCP. {0}", ex.Message)));
                    }
                }
            }
            catch {}
            return -1;
        }

        /// <summary>
        /// A disconnect requested by the caller: no dead-stream, relay-failure or peer-close flag
        /// is set.
        /// </summary>
        public void Disconnect(ICEDisconnectArgs disconnectArgs)
        {
            Disconnect(disconnectArgs, false, false, false);
        }

        /// <summary>
        /// Only one disconnect may run at a time. A second request, or one made while the agent is
        /// Inactive, throws into the catch block below, which still raises OnDown and completes
        /// that request with the exception. DisconnectArgs is then reset to null only if it holds
        /// that request, so a disconnect that is already running still completes.
        /// </summary>
        public void Disconnect(ICEDisconnectArgs disconnectArgs, bool deadStreamDetected, bool relayFailureDetected, bool peerClosed)
        {
            try
            {
                lock (StateLock)
                {
                    if (DisconnectArgs != null) throw new Exception("Disconnect operation is currently running.");
                    DisconnectArgs = disconnectArgs;

                    if (State == ICEAgentState.Inactive) throw new Exception("Agent is inactive.");
                    Log.DebugFormat("Disconnect requested. {0}", new string[] { disconnectArgs.Reason ?? string.Empty });
                    State = ICEAgentState.Inactive;
                }

                // State is already Inactive, so FinalProcessing does nothing if its timer fires
                // later. Stopping the check thread ends any further checks.
                CheckThread.Stop();

                // The countdown is set before any close starts, so a fast close callback cannot
                // bring it to zero early.
                DisconnectsRemaining = _MediaStreams.Count;
                foreach (ICEMediaStream mediaStream in _MediaStreams)
                {
                    // Each stream's close reports back to DisconnectComplete, and the last one
                    // completes the request.
                    mediaStream.Close(disconnectArgs.Reason, peerClosed, new CallbackState(DisconnectComplete, disconnectArgs.Reason));
                }

                // OnDown is raised as soon as all closes have been started. Completion is reported
                // later, once every stream has closed.
                RaiseDown(disconnectArgs.Reason, deadStreamDetected, relayFailureDetected);
            }
            catch (Exception ex)
            {
                RaiseDown(disconnectArgs.Reason, deadStreamDetected, relayFailureDetected);
                RaiseDisconnectComplete(disconnectArgs, ex);
                lock (StateLock)
                {
                    if (DisconnectArgs == disconnectArgs) DisconnectArgs = null;
                }
            }
        }

        /// <summary>
        /// Counts closed streams. With two streams the first callback leaves 1 and returns, and the
        /// second reaches 0, reports completion with the stored args and clears DisconnectArgs so
        /// another disconnect may start.
        /// </summary>
        private void DisconnectComplete(object state)
        {
            lock (DisconnectLock)
            {
                DisconnectsRemaining--;
                if (DisconnectsRemaining > 0) return;
            }

            RaiseDisconnectComplete(DisconnectArgs, null);
            DisconnectArgs = null;
        }

        #endregion

        #region Core Events

        /// <summary>
        /// The Create raisers read CreateArgs, so they can run only after Create has stored it.
        /// </summary>
        private void RaiseCreateSuccess(OfferAnswer offerAnswer)
        {
            if (CreateArgs.OnSuccess != null)
            {
                CreateArgs.OnSuccess(new ICECreateSuccessArgs()
                {
                    DynamicProperties = CreateArgs.DynamicProperties,
                    OfferAnswer = offerAnswer
                });
            }
        }

        private void RaiseCreateFailure(Exception ex)
        {
            if (CreateArgs.OnFailure != null)
            {
                CreateArgs.OnFailure(new ICECreateFailureArgs()
                {
                    DynamicProperties = CreateArgs.DynamicProperties,
                    Exception = ex
                });
            }
        }

        private void RaiseCreateComplete()
        {
            if (CreateArgs.OnComplete != null)
            {
                CreateArgs.OnComplete(new ICECreateCompleteArgs()
                {
                    DynamicProperties = CreateArgs.DynamicProperties
                });
            }
        }

        /// <summary>
        /// The streams array is empty when Accept runs before Create, on the answering side,
        /// because streams are built later in Create.
        /// </summary>
        private void RaiseAcceptSuccess()
        {
            if (AcceptArgs.OnSuccess != null)
            {
                AcceptArgs.OnSuccess(new ICEAcceptSuccessArgs()
                {
                    OfferAnswer = AcceptArgs.OfferAnswer,
                    DynamicProperties = AcceptArgs.DynamicProperties,
                    MediaStreams = _MediaStreams.ToArray()
                });
            }
        }

        private void RaiseAcceptFailure(Exception ex)
        {
            if (AcceptArgs.OnFailure != null)
            {
                AcceptArgs.OnFailure(new ICEAcceptFailureArgs()
                {
                    OfferAnswer = AcceptArgs.OfferAnswer,
                    DynamicProperties = AcceptArgs.DynamicProperties,
                    Exception = ex
                });
            }
        }

        private void RaiseAcceptComplete()
        {
            if (AcceptArgs.OnComplete != null)
            {
                AcceptArgs.OnComplete(new ICEAcceptCompleteArgs()
                {
                    OfferAnswer = AcceptArgs.OfferAnswer,
                    DynamicProperties = AcceptArgs.DynamicProperties
                });
            }
        }

        /// <summary>
        /// Accepts null args, since a completion may arrive when no disconnect request is stored.
        /// </summary>
        private void RaiseDisconnectComplete(ICEDisconnectArgs disconnectArgs, Exception exception)
        {
            if (disconnectArgs != null)
            {
                if (disconnectArgs.OnComplete != null)
                {
                    disconnectArgs.OnComplete(new ICEDisconnectCompleteArgs()
                    {
                        DynamicProperties = disconnectArgs.DynamicProperties,
                        Reason = disconnectArgs.Reason,
                        Exception = exception
                    });
                }
            }
        }

        /// <summary>
        /// Raised by the first of Create or Accept: Create when offering, Accept when answering.
        /// </summary>
        private void RaiseInit()
        {
            SingleAction<ICEAgentInitArgs> handler = OnInit;
            if (handler != null)
            {
                handler(new ICEAgentInitArgs()
                {
                    Initiator = Initiator,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        /// <summary>
        /// Every stream is marked completed before handlers run, so they see streams that are
        /// already up.
        /// </summary>
        private void RaiseUp()
        {
            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                mediaStream.SetCompleted();
            }

            SingleAction<ICEAgentUpArgs> handler = OnUp;
            if (handler != null)
            {
                handler(new ICEAgentUpArgs()
                {
                    Initiator = Initiator,
                    MediaStreams = MediaStreams,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        private void RaiseCandidate(Candidate candidate)
        {
            SingleAction<ICEAgentCandidateArgs> handler = OnCandidate;
            if (handler != null)
            {
                handler(new ICEAgentCandidateArgs()
                {
                    Candidate = candidate,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        /// <summary>
        /// A handler may replace LocalAddresses on the argument object, and the replacement is what
        /// gathering uses.
        /// </summary>
        private ICELocalAddress[] RaiseLocalAddresses(ICELocalAddress[] localAddresses)
        {
            SingleAction<ICEAgentLocalAddressesArgs> handler = OnLocalAddresses;
            if (handler != null)
            {
                ICEAgentLocalAddressesArgs e = new ICEAgentLocalAddressesArgs()
                {
                    LocalAddresses = localAddresses,
                    DynamicProperties = DynamicProperties
                };
                handler(e);
                localAddresses = e.LocalAddresses;
            }
            return localAddresses;
        }

        private void RaiseReceiveSCTP(ICEMediaStream mediaStream, SCTPMessage message, int channelIndex)
        {
            // streamIndex counts only earlier streams of the same media type. For streams [audio,
            // video, audio] and the audio at mediaIndex 2, one earlier stream differs, so
            // streamIndex is 1.
            int mediaIndex = mediaStream.Index;
            int streamIndex = mediaStream.Index;
            ICEMediaStream[] mediaStreams = MediaStreams;
            for (int i = 0; i < mediaIndex; i++)
            {
                if (mediaStreams[i].SdpMediaType != mediaStream.SdpMediaType)
                {
                    streamIndex--; // account for mline skips
                }
            }

            SingleAction<ICEAgentReceiveSCTPArgs> handler = OnReceiveSCTP;
            if (handler != null)
            {
                handler(new ICEAgentReceiveSCTPArgs()
                {
                    MediaStream = mediaStream,
                    Message = message,
                    ChannelIndex = channelIndex,
                    StreamIndex = streamIndex,
                    MediaIndex = mediaIndex,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        private void RaiseReceiveRTP(ICEMediaStream mediaStream, ICEMediaFormat mediaFormat, RTPPacket packet)
        {
            // Same index calculation as for SCTP: mediaIndex is the m-line position, and
            // streamIndex is the position among streams of this media type.
            int mediaIndex = mediaStream.Index;
            int streamIndex = mediaStream.Index;
            ICEMediaStream[] mediaStreams = MediaStreams;
            for (int i = 0; i < mediaIndex; i++)
            {
                if (mediaStreams[i].SdpMediaType != mediaStream.SdpMediaType)
                {
                    streamIndex--; // account for mline skips
                }
            }

            SingleAction<ICEAgentReceiveRTPArgs> handler = OnReceiveRTP;
            if (handler != null)
            {
                handler(new ICEAgentReceiveRTPArgs()
                {
                    MediaStream = mediaStream,
                    MediaFormat = mediaFormat,
                    Packet = packet,
                    StreamIndex = streamIndex,
                    MediaIndex = mediaIndex,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        private void RaiseReceiveRTCP(ICEMediaStream mediaStream, RTCPPacket[] packets)
        {
            // Same index calculation as for RTP.
            int mediaIndex = mediaStream.Index;
            int streamIndex = mediaStream.Index;
            ICEMediaStream[] mediaStreams = MediaStreams;
            for (int i = 0; i < mediaIndex; i++)
            {
                if (mediaStreams[i].SdpMediaType != mediaStream.SdpMediaType)
                {
                    streamIndex--; // account for mline skips
                }
            }

            SingleAction<ICEAgentReceiveRTCPArgs> handler = OnReceiveRTCP;
            if (handler != null)
            {
                handler(new ICEAgentReceiveRTCPArgs()
                {
                    MediaStream = mediaStream,
                    Packets = packets,
                    StreamIndex = streamIndex,
                    MediaIndex = mediaIndex,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        private void RaiseSendRTCP(ICEMediaStream mediaStream, RTCPPacket[] packets)
        {
            // Same index calculation, for RTCP the streams are about to send rather than packets
            // received.
            int mediaIndex = mediaStream.Index;
            int streamIndex = mediaStream.Index;
            ICEMediaStream[] mediaStreams = MediaStreams;
            for (int i = 0; i < mediaIndex; i++)
            {
                if (mediaStreams[i].SdpMediaType != mediaStream.SdpMediaType)
                {
                    streamIndex--; // account for mline skips
                }
            }

            SingleAction<ICEAgentSendRTCPArgs> handler = OnSendRTCP;
            if (handler != null)
            {
                handler(new ICEAgentSendRTCPArgs()
                {
                    MediaStream = mediaStream,
                    Packets = packets,
                    StreamIndex = streamIndex,
                    MediaIndex = mediaIndex,
                    DynamicProperties = DynamicProperties
                });
            }
        }

        /// <summary>
        /// Streams are marked completed before handlers run, whatever the reason: failure,
        /// disconnect or peer close.
        /// </summary>
        private void RaiseDown(string reason, bool deadStreamDetected, bool relayFailureDetected)
        {
            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                mediaStream.SetCompleted();
            }

            SingleAction<ICEAgentDownArgs> handler = OnDown;
            if (handler != null)
            {
                handler(new ICEAgentDownArgs()
                {
                    Reason = reason,
                    DynamicProperties = DynamicProperties,
                    DeadStreamDetected = deadStreamDetected,
                    RelayFailureDetected = relayFailureDetected
                });
            }
        }

        #endregion

        /// <summary>
        /// Calls KeepAlive on every negotiated stream, without checking agent state or whether a
        /// stream is disabled.
        /// </summary>
        public void KeepAlive()
        {
            foreach (ICEMediaStream mediaStream in _MediaStreams)
            {
                mediaStream.KeepAlive();
            }
        }
    }
}
