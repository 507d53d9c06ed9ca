using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// An ICE link.
	/// </summary>
	public class Link : BaseLink
	{
		/// <summary>
		/// Null until the first Create or Accept builds it; the statistics getters then return
		/// empty arrays.
		/// </summary>
		private ICEAgent Agent;
		private TransportAddress[] ResolvedServerAddresses;
		/// <summary>
		/// Counts outstanding DNS lookups; only the callback that takes it to zero finishes
		/// initialization.
		/// </summary>
		private int ResolvesRemaining;
		/// <summary>
		/// One entry per remote certificate event, in arrival order; guarded by the lock below
		/// because the agent raises it from its own threads.
		/// </summary>
		private List<byte[]> _RemoteDtlsCertificates = new List<byte[]>();
		private object _RemoteDtlsCertificatesLock = new object();

		/// <summary>
		/// Gets the bytes sent RTP on a per-media basis.
		/// </summary>
		/// <value>The bytes sent RTP.</value>
		public long[] BytesSentRTP
		{
			get 
			{ 
				// Each statistics array has one entry per agent media stream, in the agent's
				// stream order.
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.BytesSentRTP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the bytes sent RTCP on a per-media basis.
		/// </summary>
		/// <value>The bytes sent RTCP.</value>
		public long[] BytesSentRTCP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.BytesSentRTCP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the packets sent RTP on a per-media basis.
		/// </summary>
		/// <value>The packets sent RTP.</value>
		public long[] PacketsSentRTP
		{
			get 
			{
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.PacketsSentRTP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the packets sent RTCP on a per-media basis.
		/// </summary>
		/// <value>The packets sent RTCP.</value>
		public long[] PacketsSentRTCP
		{
			get 
			{
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.PacketsSentRTCP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the bytes received RTP on a per-media basis.
		/// </summary>
		/// <value>The bytes received RTP.</value>
		public long[] BytesReceivedRTP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.BytesReceivedRTP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the bytes received RTCP on a per-media basis.
		/// </summary>
		/// <value>The bytes received RTCP.</value>
		public long[] BytesReceivedRTCP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.BytesReceivedRTCP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the packets received RTP on a per-media basis.
		/// </summary>
		/// <value>The packets received RTP.</value>
		public long[] PacketsReceivedRTP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.PacketsReceivedRTP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the packets received RTCP on a per-media basis.
		/// </summary>
		/// <value>The packets received RTCP.</value>
		public long[] PacketsReceivedRTCP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new long[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.PacketsReceivedRTCP;
					}
					return list;
				}
				return Array.Empty<long>();
			}
		}

		/// <summary>
		/// Gets the RTP packets that were lost in the network on a per-media basis. This is
		/// negative if we receive more packets than we should have.
		/// </summary>
		/// <value>The inbound RTP packets lost.</value>
		public int[] InboundPacketsLostRTP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new int[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.InboundPacketsLostRTP;
					}
					return list;
				}
				return Array.Empty<int>();
			}
		}

		/// <summary>
		/// Gets the RTP packets that were lost before they hit the network, because we were
		/// exceeding our bandwidth limits, on a per-media basis. This is reported by the remote
		/// side, and is negative if the remote side received more packets than we sent out.
		/// </summary>
		/// <value>The outbound RTP packets lost.</value>
		public int[] OutboundPacketsLostRTP
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new int[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.OutboundPacketsLostRTP;
					}
					return list;
				}
				return Array.Empty<int>();
			}
		}

		/// <summary>
		/// Gets the RTP round-trip time, in milliseconds, on a per-media basis.
		/// </summary>
		/// <value>The RTP round-trip time.</value>
		public double[] RoundTripTime
		{
			get 
			{ 
				if(Agent != null) 
				{
					var i = 0;
					var list = new double[Agent.MediaStreams.Length];
					foreach(var stream in Agent.MediaStreams)
					{
						list[i++] = stream.RoundTripTime;
					}
					return list;
				}
				return Array.Empty<double>();
			}
		}

		/// <summary>
		/// Gets a value indicating if the link is relayed. If any media streams are relayed,
		/// including RTCP, this value is true.
		/// </summary>
		/// <value><c>true</c> if this instance is relayed; otherwise, <c>false</c>.</value>
		public bool IsRelayed
		{
			get
			{
				// A null result (local and remote type counts differ) is treated as not relayed.
				var results = IsStreamRelayed;
				if(results != null)
				{
					foreach(var value in results)
					{
						if(value)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Gets a value indicating if the link's streams are relayed. The value is true if
		/// either RTP or RTCP is relayed; RTCP is not currently checked independently.
		/// </summary>
		/// <value><c>true</c> if a stream is relayed; otherwise, <c>false</c>.</value>
		public bool[] IsStreamRelayed
		{
			get
			{
				var localCandidateTypes = LocalCandidateTypes;
				var remoteCandidateTypes = RemoteCandidateTypes;
				// Both lists skip components with no active pair, so the counts can differ while
				// pairing is incomplete; indexes would then not line up.
				if(localCandidateTypes.Length != remoteCandidateTypes.Length) {
					return null;
				}
				var list = new bool[localCandidateTypes.Length];
				for(var i = 0; i < list.Length; i ++) {
					// One entry per component with an active pair, not per media stream, so RTP
					// and RTCP of one stream give two entries.
					list[i] = localCandidateTypes[i] == CandidateType.Relay || remoteCandidateTypes[i] == CandidateType.Relay;
				}
				return list;
			}
		}

		/// <summary>
		/// Gets a list of local candidate types.
		/// </summary>
		/// <value>A list of local candidate types.</value>
		public CandidateType[] LocalCandidateTypes
		{
			get
			{
				var types = new List<CandidateType>();
				if(Agent != null && Agent.MediaStreams != null)
				{
					foreach(var mediaStream in Agent.MediaStreams)
					{
						foreach(var component in mediaStream.Components)
						{
							var pair = component.ActiveCandidatePair;
							if(pair != null)
							{
								types.Add(GetCandidateTypeFromSDP(SDPCandidateType.GetCandidateTypeForCandidate(pair.LocalCandidate)));
							}
						}
					}
				}
				return types.ToArray();
			}
		}

		/// <summary>
		/// Gets a list of remote candidate types.
		/// </summary>
		/// <value>A list of remote candidate types.</value>
		public CandidateType[] RemoteCandidateTypes
		{
			get
			{
				var types = new List<CandidateType>();
				if(Agent != null && Agent.MediaStreams != null)
				{
					foreach(var mediaStream in Agent.MediaStreams)
					{
						foreach(var component in mediaStream.Components)
						{
							var pair = component.ActiveCandidatePair;
							if(pair != null)
							{
								types.Add(GetCandidateTypeFromSDP(SDPCandidateType.GetCandidateTypeForCandidate(pair.RemoteCandidate)));
							}
						}
					}
				}
				return types.ToArray();
			}
		}

		/// <summary>
		/// Gets a list of local candidates.
		/// </summary>
		/// <value>A list of local candidates.</value>
		public Candidate[] LocalCandidates
		{
			get
			{
				var localCandidates = new List<Candidate>();
				if(Agent != null && Agent.MediaStreams != null)
				{
					foreach(var mediaStream in Agent.MediaStreams)
					{
						foreach(var component in mediaStream.Components)
						{
							var pair = component.ActiveCandidatePair;
							if(pair != null)
							{
								var localCandidate = pair.LocalCandidate;
								if(localCandidate != null)
								{
									localCandidates.Add(localCandidate.ToCandidate());
								}
							}
						}
					}
				}
				return localCandidates.ToArray();
			}
		}

		/// <summary>
		/// Gets a list of remote candidates.
		/// </summary>
		/// <value>A list of remote candidates.</value>
		public Candidate[] RemoteCandidates
		{
			get
			{
				var remoteCandidates = new List<Candidate>();
				if(Agent != null && Agent.MediaStreams != null)
				{
					foreach(var mediaStream in Agent.MediaStreams)
					{
						foreach(var component in mediaStream.Components)
						{
							var pair = component.ActiveCandidatePair;
							if(pair != null)
							{
								var remoteCandidate = pair.RemoteCandidate;
								if(remoteCandidate != null)
								{
									remoteCandidates.Add(remoteCandidate.ToCandidate());
								}
							}
						}
					}
				}
				return remoteCandidates.ToArray();
			}
		}

		/// <summary>
		/// Gets the remote DTLS certificate. This value is populated
		/// after a successful Accept is received. To remove spoofing to
		/// some degree, validate this against what was received over
		/// the signaling channel.
		/// </summary>
		/// <value>The remote DTLS certificate.</value>
		public byte[] RemoteDtlsCertificate
		{
			get
			{
				// The first certificate received, or null before any has arrived.
				var remoteDtlsCertificates = RemoteDtlsCertificates;
				if (remoteDtlsCertificates == null ||remoteDtlsCertificates.Length == 0) {
					return null;
				}
				return remoteDtlsCertificates[0];
			}
		}

		/// <summary>
		/// Gets the remote DTLS certificates over all streams (DTLS-SRTP and SCTP-DTLS).
		/// This value is populated after a successful Accept is
		/// received. To remove spoofing to some degree, validate
		/// this against what was received over the signaling channel.
		/// </summary>
		/// <value>The remote DTLS certificates.</value>
		public byte[][] RemoteDtlsCertificates
		{
			get
			{
				lock(_RemoteDtlsCertificatesLock)
				{
					// Returns a snapshot copy so callers never see the list change under them.
					return _RemoteDtlsCertificates.ToArray();
				}
			}
		}

		internal override void InitializeInternal (SingleAction<Link> complete)
		{
			Log.Info("Link initializing with LAN/WAN support.");

			// remove crazy authURIs attached by some systems
			var serverAddresses = ServerAddresses;
			if (serverAddresses != null)
			{
				for (var i = 0; i < serverAddresses.Length; i++)
				{
					var serverAddress = serverAddresses[i];
					var index = serverAddress.IndexOf("?");
					if (index > -1)
					{
						serverAddresses[i] = serverAddress.Substring(0, index);
					}
				}
			}

			// With no servers the completion runs synchronously before this method returns.
			if (serverAddresses == null || serverAddresses.Length == 0) // don't allocate all of those objects if we don't need to
			{
				ResolvesRemaining = 0;
				ResolvedServerAddresses = Array.Empty<TransportAddress>();

				if (complete != null)
				{
					complete(this);
				}
			}
			else
			{
				// Must be set for every server before any lookup starts, because a callback can
				// fire and decrement before the loop ends.
				ResolvesRemaining = serverAddresses.Length;
				ResolvedServerAddresses = new TransportAddress[serverAddresses.Length];

				for (var i = 0; i < serverAddresses.Length; i++)
				{
					var serverAddress = serverAddresses[i];

					string host;
					var port = 0;
					if (!BaseConference.ParseAddress(serverAddress, out host, out port))
					{
						// An unparseable address still issues a lookup with a null host so the
						// remaining count still reaches zero.
						host = null;
						port = 0;
						Log.ErrorFormat("Could not parse server address '{0}'.", serverAddress);
					}

					var args = new LinkInitializeState();
					args.Complete = complete;
					args.Host = host;
					args.Port = port;
					args.Index = i;

					Dns.Resolve(host, DnsResolveCallback, args);
				}
			}
		}

		private object ResolvesRemainingLock = new object();

		private void DnsResolveCallback(string[] serverIPAddresses, object stateObj)
		{
			var state = (LinkInitializeState)stateObj;

			// An empty result for a literal IP address is treated as that address itself.
			if (serverIPAddresses == null || serverIPAddresses.Length == 0)
			{
				// no need to resolve ips
				if (TransportAddress.IsIPAddress(state.Host))
				{
					serverIPAddresses = new string[] { state.Host };
				}
				else
				{
					Log.ErrorFormat("Server address '{0}' could not be resolved.", state.Host);
				}
			}

			if (serverIPAddresses != null)
			{
				foreach (var serverIPAddress in serverIPAddresses)
				{
					var transportAddress = new TransportAddress(serverIPAddress, state.Port);
					if (state.Host != transportAddress.ToString())
					{
						Log.InfoFormat("Server address '{0}' resolved to {1}.", state.Host, transportAddress.ToString());
					}
					// Several resolved IPs for one host overwrite the same slot, so only the last
					// one is kept per server.
					lock (ResolvesRemainingLock)
					{
						ResolvedServerAddresses[state.Index] = transportAddress;
					}
				}
			}

			// Exactly one callback, the last to finish, gets past this block and runs the
			// completion.
			lock(ResolvesRemainingLock)
			{
				ResolvesRemaining--;
				if (ResolvesRemaining > 0)
				{
					return;
				}
			}

			// Drops slots of servers that failed to parse or resolve, so the agent only gets
			// usable addresses.
			ResolvedServerAddresses = FilterNulls(ResolvedServerAddresses);

			if (state.Complete != null)
			{
				state.Complete(this);
			}
		}

		/// <summary>
		/// Keeps order and returns an empty array when nothing resolved.
		/// </summary>
		private TransportAddress[] FilterNulls(TransportAddress[] transportAddresses)
		{
			var resolvedServerAddresses = new List<TransportAddress>();
			foreach (var transportAddress in transportAddresses)
			{
				if (transportAddress != null)
				{
					resolvedServerAddresses.Add(transportAddress);
				}
			}
			return resolvedServerAddresses.ToArray();
		}

		internal override void CreateInternal (CreateArgs createArgs, SingleAction<OfferAnswer> success, SingleAction<Exception> failure)
		{
			// The agent is built once; later Create calls reuse it with its original role.
			if (Agent == null)
			{
				Agent = CreateAgent(true, ICEAgentRole.Controlling);
				AttachEvents();
			}
			var iceCreateArgs = new ICECreateArgs();
			iceCreateArgs.OnFailure = OnCreateInternalFailure;
			iceCreateArgs.OnSuccess = OnCreateInternalSuccess;
			iceCreateArgs.SetDynamicValue("success", success);
			iceCreateArgs.SetDynamicValue("failure", failure);
			Agent.Create(iceCreateArgs);
		}

		private void OnCreateInternalFailure(ICECreateFailureArgs e)
		{
			var msg = "";
			if (Agent.Initiator)
			{
				msg = "Could not create offer.";
			}
			else
			{
				msg = "Could not create answer.";
			}
			Agent.Disconnect(new ICEDisconnectArgs(msg));

			// The caller's callbacks travel inside the args as dynamic values and are cleared
			// before invoking so the args stop holding them.
			var failureObj = (SingleAction<Exception>)e.GetDynamicValue("failure");
			e.UnsetDynamicValue("success");
			e.UnsetDynamicValue("failure");
			failureObj(new Exception(String.Format("{0} {1}", msg, e.Exception.Message), e.Exception)); // raise provided fail
		}

		private void OnCreateInternalSuccess(ICECreateSuccessArgs e)
		{
			var successObj = (SingleAction<OfferAnswer>)e.GetDynamicValue("success");
			e.UnsetDynamicValue("success");
			e.UnsetDynamicValue("failure");
			successObj(e.OfferAnswer); // raise provided success
		}

		internal override void AcceptInternal (AcceptArgs acceptArgs, EmptyAction success, SingleAction<Exception> failure)
		{
			if (Agent == null)
			{
				var agentRole = ICEAgentRole.Controlled;
				// Against an ice-lite peer this side takes the controlling role even as the
				// answerer, because a lite agent never controls.
				var isLite = (acceptArgs.OfferAnswer.SdpMessage.IndexOf("a=ice-lite") > -1);
				if (isLite)
				{
					agentRole = ICEAgentRole.Controlling;
				}
				Agent = CreateAgent(false, agentRole);
				AttachEvents();
			}
			var iceAcceptArgs = new ICEAcceptArgs(acceptArgs.OfferAnswer);
			iceAcceptArgs.OnFailure = OnAcceptInternalFailure;
			iceAcceptArgs.OnSuccess = OnAcceptInternalSuccess;
			iceAcceptArgs.SetDynamicValue("success", success);
			iceAcceptArgs.SetDynamicValue("failure", failure);
			Agent.Accept(iceAcceptArgs);
		}

		private void OnAcceptInternalFailure(ICEAcceptFailureArgs e)
		{
			var msg = "";
			if (Agent.Initiator)
			{
				msg = "Could not accept answer.";
			}
			else
			{
				msg = "Could not accept offer.";
			}
			Agent.Disconnect(new ICEDisconnectArgs(msg));

			var failureObj = (SingleAction<Exception>)e.GetDynamicValue("failure");
			e.UnsetDynamicValue("success");
			e.UnsetDynamicValue("failure");
			failureObj(new Exception(String.Format("{0} {1}", msg, e.Exception.Message), e.Exception)); // raise provided fail
		}

		private void OnAcceptInternalSuccess(ICEAcceptSuccessArgs e)
		{
			var successObj = (EmptyAction)e.GetDynamicValue("success");
			e.UnsetDynamicValue("success");
			e.UnsetDynamicValue("failure");
			successObj(); // raise provided success
		}

		private ICEAgent CreateAgent (bool initiator, ICEAgentRole role)
		{
			// ResolvedServerAddresses must already be filled, so initialization has to complete
			// before Create or Accept.
			return new ICEAgent(initiator, role, ResolvedServerAddresses, GetMediaStreams(), RelayUsernames, RelayRealms, RelayPasswords, DtlsCertificate, DtlsCipherSuites, DtlsServerMinVersion, DtlsServerMaxVersion, DtlsClientVersion, PublicIPAddresses, PrivateIPAddresses, IceUsernameFragment, IcePassword, Cname, (CandidateMode == CandidateMode.Early), EarlyCandidatesTimeout, VirtualAdapters, SuppressPrivateCandidates, SuppressPublicCandidates, SuppressRelayCandidates, DisableAutomaticReports, KeepAliveInterval, DeadStreamTimeout);
		}

		internal override void AddRemoteCandidateInternal (Candidate candidate)
		{
			Agent.AddRemoteCandidate(candidate);
		}

		internal override void CloseInternal (CloseArgs closeArgs, SingleAction<Exception> complete)
		{
			if (Agent != null)
			{
				var disconnectArgs = new ICEDisconnectArgs(closeArgs.Reason);
				disconnectArgs.OnComplete = OnDisconnectComplete;
				disconnectArgs.SetDynamicValue("complete", complete);
				Agent.Disconnect(disconnectArgs);
			}
			else
			{
				complete(null);
			}
		}

		private void OnDisconnectComplete(ICEDisconnectCompleteArgs e)
		{
			var completeObj = (SingleAction<Exception>)e.GetDynamicValue("complete");
			e.UnsetDynamicValue("complete");
			completeObj(e.Exception); // raise provided complete
		}

		internal override int SendRTPInternal (RTPPacket packet, int payloadType, int mediaIndex)
		{
			if (Agent != null)
			{
				return Agent.SendRTP(packet, (byte)payloadType, mediaIndex);
			}
			// -1 means no agent exists yet, so nothing was sent.
			return -1;
		}

		internal override int SendRTCPInternal (RTCPPacket[] packets, int mediaIndex)
		{
			if (Agent != null)
			{
				return Agent.SendRTCP(packets, mediaIndex);
			}
			return -1;
		}

		internal override void SendSCTPInternal (SendSCTPArgs sendArgs, int mediaIndex)
		{
			Agent.SendSCTP(sendArgs, mediaIndex);
		}

		/// <summary>
		/// Removing each handler first keeps the handlers from being attached twice if this runs
		/// again on the same agent.
		/// </summary>
		private void AttachEvents ()
		{
			Agent.OnInit -= OnAgentInit;
			Agent.OnUp -= OnAgentUp;
			Agent.OnCandidate -= OnAgentCandidate;
			Agent.OnLocalAddresses -= OnAgentLocalAddresses;
			Agent.OnReceiveRTP -= OnAgentReceiveRTP;
			Agent.OnReceiveRTCP -= OnAgentReceiveRTCP;
			Agent.OnReceiveSCTP -= OnAgentReceiveSCTP;
			Agent.OnSendRTCP -= OnAgentSendRTCP;
			Agent.OnDown -= OnAgentDown;
			Agent.OnRemoteCertificate -= OnAgentRemoteCertificate;

			Agent.OnInit += OnAgentInit;
			Agent.OnUp += OnAgentUp;
			Agent.OnCandidate += OnAgentCandidate;
			Agent.OnLocalAddresses += OnAgentLocalAddresses;
			Agent.OnReceiveRTP += OnAgentReceiveRTP;
			Agent.OnReceiveRTCP += OnAgentReceiveRTCP;
			Agent.OnReceiveSCTP += OnAgentReceiveSCTP;
			Agent.OnSendRTCP += OnAgentSendRTCP;
			Agent.OnDown += OnAgentDown;
			Agent.OnRemoteCertificate += OnAgentRemoteCertificate;
		}

		private ICEMediaStream[] GetMediaStreams ()
		{
			var streamIndex = 0;
			var mediaStreams = new List<ICEMediaStream>();
			// Dynamic payload types start at 96; each stream returns the next free type, so
			// numbering continues across streams, e.g. two formats in the first stream make the
			// second start at 98.
			var payloadType = 96;
			foreach (var stream in Streams)
			{
				int nextPayloadType;
				var mediaStream = Stream.ToICEMediaStream(stream, payloadType, out nextPayloadType, ResolvedServerAddresses, streamIndex++);
				payloadType = nextPayloadType;

				if (mediaStream.Protocol == StreamProtocol.Sctp) {
					mediaStream.PortMin = SctpPortMin;
					mediaStream.PortMax = SctpPortMax;
				} else {
					mediaStream.PortMin = RtpPortMin;
					mediaStream.PortMax = RtpPortMax;
				}

				mediaStream.MaxQueuedPackets = stream.MaxQueuedPackets;
				mediaStream.DisableKeepAliveThread = stream.DisableKeepAliveThread;

				mediaStreams.Add(mediaStream);

				// Stores the source stream on the media stream so receive events can route back to
				// its handlers.
				SetStream(mediaStream, stream);
			}
			return mediaStreams.ToArray();
		}

		private void OnAgentInit(ICEAgentInitArgs e)
		{
			RaiseInit(e.Initiator);
		}

		private void OnAgentUp(ICEAgentUpArgs e)
		{
			var negotiatedStreams = new List<Stream>();
			var negotiatedStreamsByMediaIndex = new Stream[e.MediaStreams.Length];
			for (var i = 0; i < e.MediaStreams.Length; i ++)
			{
				var mediaStream = e.MediaStreams[i];
				// Disabled streams are left out, so a negotiated index can differ from the agent's
				// media index.
				if (mediaStream.Disabled) continue;
				var negotiatedStream = Stream.FromICEMediaStream(mediaStream);
				negotiatedStreams.Add(negotiatedStream);
				negotiatedStreamsByMediaIndex[i] = negotiatedStream;
			}
			_NegotiatedStreamsByMediaIndex = negotiatedStreamsByMediaIndex;
			_NegotiatedStreams = negotiatedStreams.ToArray();
			RaiseUp();
		}

		private CandidateType GetCandidateTypeFromSDP(string sdpCandidateType)
		{
			// Server and peer reflexive both count as public; host and any unknown type count as
			// private.
			if (sdpCandidateType == SDPCandidateType.ServerReflexive)
			{
				return CandidateType.Public;
			}
			else if (sdpCandidateType == SDPCandidateType.PeerReflexive)
			{
				return CandidateType.Public;
			}
			else if (sdpCandidateType == SDPCandidateType.Relayed)
			{
				return CandidateType.Relay;
			}
			else
			{
				return CandidateType.Private;
			}
		}

		private void OnAgentLocalAddresses(ICEAgentLocalAddressesArgs e)
		{
			var localIps = new List<ICELocalAddress>();
			localIps.AddRange(e.LocalAddresses);

			var ips = new string[localIps.Count];
			for (var i = 0; i < ips.Length; i++)
			{
				ips[i] = localIps[i].IPAddress;
			}

			// The handler may filter or reorder the IPs; the agent gets them back in the returned
			// order.
			ips = RaiseLocalAddresses(ips);

			var localAddresses = new ICELocalAddress[ips.Length];
			for (var i = 0; i < ips.Length; i++)
			{
				foreach (var localIp in localIps)
				{
					// An IP the handler returns that matches no known address leaves a null slot;
					// with duplicate IPs the last match wins.
					if (ips[i] == localIp.IPAddress)
					{
						localAddresses[i] = localIp;
					}
				}
			}

			e.LocalAddresses = localAddresses;
		}

		private void OnAgentCandidate(ICEAgentCandidateArgs e)
		{
			RaiseCandidate(e.Candidate);
		}

		private void OnAgentReceiveRTP(ICEAgentReceiveRTPArgs e)
		{
			DoRaiseReceiveRTP(e.Packet, e.MediaStream, e.MediaFormat, e.StreamIndex, e.MediaIndex);
		}

		private void OnAgentReceiveSCTP(ICEAgentReceiveSCTPArgs e)
		{
			DoRaiseReceiveSCTP(e.Message, e.ChannelIndex, e.MediaStream, e.StreamIndex, e.MediaIndex);
		}

		private void OnAgentReceiveRTCP(ICEAgentReceiveRTCPArgs e)
		{
			DoRaiseReceiveRTCP(e.Packets, e.MediaStream, e.StreamIndex, e.MediaIndex);
		}

		private void OnAgentSendRTCP(ICEAgentSendRTCPArgs e)
		{
			DoRaiseSendRTCP(e.Packets, e.MediaStream, e.StreamIndex, e.MediaIndex);
		}

		private void OnAgentDown(ICEAgentDownArgs e)
		{
			var msg = "Link closed.";
			if (!String.IsNullOrEmpty(e.Reason))
			{
				msg += " (" + e.Reason + ")";
			}
			RaiseDown(new Exception(msg), e.Reason, false, false, e.DeadStreamDetected, e.RelayFailureDetected, false);
		}

		private void OnAgentRemoteCertificate(byte[] remoteCertificate)
		{
			lock(_RemoteDtlsCertificatesLock)
			{
				_RemoteDtlsCertificates.Add(remoteCertificate);
			}
		}

		private static string StreamKey = "fm.icelink.stream";

		private void DoRaiseReceiveRTP(RTPPacket packet, ICEMediaStream mediaStream, ICEMediaFormat mediaFormat, int streamIndex, int mediaIndex)
		{
			var stream = Stream.FromICEMediaStream(mediaStream);
			var streamFormat = GetMatchingStreamFormat(stream, mediaFormat);
			var negotiatedStreams = _NegotiatedStreamsByMediaIndex;
			// Out-of-range indexes give a null negotiated stream rather than throwing.
			var negotiatedStream = (negotiatedStreams != null && mediaIndex < negotiatedStreams.Length) ? negotiatedStreams[mediaIndex] : null;
			GetStream(mediaStream).DoRaiseReceiveRTP(this, packet, streamIndex, mediaIndex, negotiatedStream, streamFormat);
			RaiseReceiveRTP(packet, stream, streamIndex, mediaIndex, negotiatedStream, streamFormat);
		}

		private void DoRaiseReceiveRTCP(RTCPPacket[] packets, ICEMediaStream mediaStream, int streamIndex, int mediaIndex)
		{
			var stream = Stream.FromICEMediaStream(mediaStream);
			var negotiatedStreams = _NegotiatedStreamsByMediaIndex;
			var negotiatedStream = (negotiatedStreams != null && mediaIndex < negotiatedStreams.Length) ? negotiatedStreams[mediaIndex] : null;
			GetStream(mediaStream).DoRaiseReceiveRTCP(this, packets, streamIndex, mediaIndex, negotiatedStream);
			RaiseReceiveRTCP(packets, stream, streamIndex, mediaIndex, negotiatedStream);
		}

		private void DoRaiseReceiveSCTP(SCTPMessage message, int channelIndex, ICEMediaStream mediaStream, int streamIndex, int mediaIndex)
		{
			var stream = Stream.FromICEMediaStream(mediaStream);
			var negotiatedStreams = _NegotiatedStreamsByMediaIndex;
			var negotiatedStream = (negotiatedStreams != null && mediaIndex < negotiatedStreams.Length) ? negotiatedStreams[mediaIndex] : null;
			GetStream(mediaStream).DoRaiseReceiveSCTP(this, message, channelIndex, streamIndex, mediaIndex, negotiatedStream);
			RaiseReceiveSCTP(message, channelIndex, stream, streamIndex, mediaIndex, negotiatedStream);
		}

		private void DoRaiseSendRTCP(RTCPPacket[] packets, ICEMediaStream mediaStream, int streamIndex, int mediaIndex)
		{
			var stream = Stream.FromICEMediaStream(mediaStream);
			var negotiatedStreams = _NegotiatedStreamsByMediaIndex;
			var negotiatedStream = (negotiatedStreams != null && mediaIndex < negotiatedStreams.Length) ? negotiatedStreams[mediaIndex] : null;
			// Outgoing RTCP is raised on the link's send event only, never on the stream's
			// receive-RTCP handler.
			RaiseSendRTCP(packets, stream, streamIndex, mediaIndex, negotiatedStream);
		}

		private StreamFormat GetMatchingStreamFormat(Stream stream, ICEMediaFormat mediaFormat)
		{
			foreach (var format in stream.Formats)
			{
				if (format.PayloadType == mediaFormat.RtpPayloadType)
				{
					return format;
				}
			}
			return null;
		}

		private void SetStream(ICEMediaStream mediaStream, Stream stream)
		{
			mediaStream.SetDynamicValue(StreamKey, stream);
		}

		private Stream GetStream(ICEMediaStream mediaStream)
		{
			return mediaStream.GetDynamicValue(StreamKey) as Stream;
		}

		/// <summary>
		/// Sends application data to keep the connection alive.
		/// </summary>
		public void KeepAlive()
		{
			Agent.KeepAlive();
		}

		/// <summary>
		/// Creates a local offer on the link (as an initiator; necessitates trickle ICE).
		/// </summary>
		/// <param name="createArgs">The args.</param>
		/// <returns>The offer answer.</returns>
		public System.Threading.Tasks.Task<CreateSuccessArgs> CreateOfferAsync(CreateArgs createArgs)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<CreateSuccessArgs>();
			// TrySet calls ignore a second completion instead of throwing.
			createArgs.OnSuccess = e => { tcs.TrySetResult(e); };
			createArgs.OnFailure = e => { tcs.TrySetException(e.Exception); };
			createArgs.OnComplete = null;
			CreateOffer(createArgs);
			return tcs.Task;
		}

		/// <summary>
		/// Creates a local answer on the link (as a responder; does not necessitate trickle ICE).
		/// </summary>
		/// <param name="createArgs">The args.</param>
		/// <returns>The offer answer.</returns>
		public System.Threading.Tasks.Task<CreateSuccessArgs> CreateAnswerAsync(CreateArgs createArgs)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<CreateSuccessArgs>();
			createArgs.OnSuccess = e => { tcs.TrySetResult(e); };
			createArgs.OnFailure = e => { tcs.TrySetException(e.Exception); };
			createArgs.OnComplete = null;
			CreateAnswer(createArgs);
			return tcs.Task;
		}

		/// <summary>
		/// Accepts an offer or answer on the link.
		/// </summary>
		/// <param name="acceptArgs">The args.</param>
		/// <returns>The accept response.</returns>
		public System.Threading.Tasks.Task<AcceptSuccessArgs> AcceptAsync(AcceptArgs acceptArgs)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<AcceptSuccessArgs>();
			acceptArgs.OnSuccess = e => { tcs.TrySetResult(e); };
			acceptArgs.OnFailure = e => { tcs.TrySetException(e.Exception); };
			acceptArgs.OnComplete = null;
			Accept(acceptArgs);
			return tcs.Task;
		}

		/// <summary>
		/// Closes the link.
		/// </summary>
		public System.Threading.Tasks.Task<CloseCompleteArgs> CloseAsync()
		{
			return CloseAsync(new CloseArgs());
		}

		/// <summary>
		/// Closes the link.
		/// </summary>
		/// <param name="closeArgs">The close args.</param>
		public System.Threading.Tasks.Task<CloseCompleteArgs> CloseAsync(CloseArgs closeArgs)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<CloseCompleteArgs>();
			// A close that reports an exception faults the task instead of completing it.
			closeArgs.OnComplete = e => { if (e.Exception == null) { tcs.TrySetResult(e); } else { tcs.TrySetException(e.Exception); } };
			Close(closeArgs);
			return tcs.Task;
		}
	}
}
