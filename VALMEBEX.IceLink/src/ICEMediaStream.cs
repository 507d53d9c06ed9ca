/*
 * Models one negotiated media line of an ICE session, either RTP or SCTP, carried by one or two
 * ICE components. It turns itself into an SDP media description and back, and gathers local host,
 * server-reflexive and relayed candidates through STUN binding and TURN allocate requests. It sets
 * up SRTP or DTLS encryption against the remote stream, sends RTP and RTCP while keeping counters
 * and a resend buffer for NACKs, and tracks receive statistics for RTCP report blocks. Most
 * setters push their value to every component through UpdateComponentProps, and
 * SetComponentCallbacks routes component events back through the Process methods to the owner's On
 * delegates. The usual order is construction or FromSDPMediaDescription, then callbacks,
 * InitializeEncryption, DiscoverCandidates and Initialize with the remote stream.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	internal class ICEMediaStream : Dynamic
	{
		/// <summary>
		/// The sent counters are advanced in DoSendRTP and SendRTCP and wrap to zero on reaching
		/// 4294967296 (2^32), so they act as 32-bit unsigned counters held in a long.
		/// </summary>
		internal long BytesSentRTP { get; set; }

		internal long BytesSentRTCP { get; set; }

		internal long PacketsSentRTP { get; set; }

		internal long PacketsSentRTCP { get; set; }

		/// <summary>
		/// Received counters are read from the components; when only one component exists,
		/// RtcpComponent is that same component, so the RTP and RTCP figures then come from one
		/// object.
		/// </summary>
		internal long BytesReceivedRTP { get { return RtpComponent.BytesReceivedRTP; } }

		internal long BytesReceivedRTCP { get { return RtcpComponent.BytesReceivedRTCP; } }

		internal long PacketsReceivedRTP { get { return RtpComponent.PacketsReceivedRTP; } }

		internal long PacketsReceivedRTCP { get { return RtcpComponent.PacketsReceivedRTCP; } }

		/// <summary>
		/// Set by ValidateReportPacket from the loss this side computes for incoming RTP;
		/// OutboundPacketsLostRTP instead comes from the remote peer's report blocks in
		/// ProcessRTCPReportBlock.
		/// </summary>
		internal int InboundPacketsLostRTP { get; set; }

		internal int OutboundPacketsLostRTP { get; set; }

		/// <summary>
		/// Smoothed round-trip time in seconds from RTCP report blocks; zero means no measurement
		/// yet, and the next one is then taken as is.
		/// </summary>
		internal double RoundTripTime { get; set; }

		private ICEAgentRole _Role;
		/// <summary>
		/// Every field-backed property follows this pattern: store the value, then copy all
		/// settings to the components. While the constructor runs, Components is still null, so
		/// those calls do nothing until the final UpdateComponentProps at the end of the
		/// constructor.
		/// </summary>
		internal ICEAgentRole Role
		{
			get { return _Role; }
			set { _Role = value; UpdateComponentProps(); }
		}

		private bool _UseDtls;
		/// <summary>
		/// Set by InitializeEncryption and cleared by SetRemoteFingerprintAttribute when the remote
		/// side sends no fingerprint.
		/// </summary>
		internal bool UseDtls
		{
			get { return _UseDtls; }
			private set { _UseDtls = value; UpdateComponentProps(); }
		}

		private int _Index;
		/// <summary>
		/// Position of the stream among the session's media descriptions; components receive it as
		/// MediaStreamIndex.
		/// </summary>
		internal int Index
		{
			get { return _Index; }
			private set { _Index = value; UpdateComponentProps(); }
		}

		private string _Cname;
		internal string Cname
		{
			get { return _Cname; }
			set { _Cname = value; UpdateComponentProps(); }
		}

		private string _Username;
		internal string Username
		{
			get { return _Username; }
			set { _Username = value; UpdateComponentProps(); }
		}

		private string _Password;
		internal string Password
		{
			get { return _Password; }
			set { _Password = value; UpdateComponentProps(); }
		}

		private string _PeerCname;
		internal string PeerCname
		{
			get { return _PeerCname; }
			set { _PeerCname = value; UpdateComponentProps(); }
		}

		private string _PeerUsername;
		internal string PeerUsername
		{
			get { return _PeerUsername; }
			set { _PeerUsername = value; UpdateComponentProps(); }
		}

		private string _PeerPassword;
		internal string PeerPassword
		{
			get { return _PeerPassword; }
			set { _PeerPassword = value; UpdateComponentProps(); }
		}

		private long _TieBreaker;
		internal long TieBreaker
		{
			get { return _TieBreaker; }
			set { _TieBreaker = value; UpdateComponentProps(); }
		}

		private bool _DisableKeepAliveThread;
		internal bool DisableKeepAliveThread
		{
			get { return _DisableKeepAliveThread; }
			set { _DisableKeepAliveThread = value; UpdateComponentProps(); }
		}

		private string _SdpMediaType;
		internal string SdpMediaType
		{
			get { return _SdpMediaType; }
			private set { _SdpMediaType = value; UpdateComponentProps(); }
		}

		private string _DtlsLocalFingerprintAlgorithm;
		/// <summary>
		/// The local fingerprint fields are filled by InitializeEncryption from the DTLS
		/// certificate. For a stream parsed from a remote description they are filled by
		/// SetFingerprintAttribute with the fingerprint that description carried.
		/// </summary>
		internal string DtlsLocalFingerprintAlgorithm
		{
			get { return _DtlsLocalFingerprintAlgorithm; }
			private set { _DtlsLocalFingerprintAlgorithm = value; UpdateComponentProps(); }
		}

		private string _DtlsLocalFingerprint;
		internal string DtlsLocalFingerprint
		{
			get { return _DtlsLocalFingerprint; }
			private set { _DtlsLocalFingerprint = value; UpdateComponentProps(); }
		}

		private string _DtlsRemoteFingerprintAlgorithm;
		/// <summary>
		/// Filled only by SetRemoteFingerprintAttribute and copied to each component, which can
		/// then compare it with the peer certificate.
		/// </summary>
		internal string DtlsRemoteFingerprintAlgorithm
		{
			get { return _DtlsRemoteFingerprintAlgorithm; }
			private set { _DtlsRemoteFingerprintAlgorithm = value; UpdateComponentProps(); }
		}

		private string _DtlsRemoteFingerprint;
		internal string DtlsRemoteFingerprint
		{
			get { return _DtlsRemoteFingerprint; }
			private set { _DtlsRemoteFingerprint = value; UpdateComponentProps(); }
		}

		private StreamProtocol _Protocol;
		internal StreamProtocol Protocol
		{
			get { return _Protocol; }
			private set { _Protocol = value; UpdateComponentProps(); }
		}

		private string _SctpProtocol;
		/// <summary>
		/// FromSDPMediaDescription supplies "icelink" unless an sctpmap attribute names another
		/// protocol.
		/// </summary>
		internal string SctpProtocol
		{
			get { return _SctpProtocol; }
			private set { _SctpProtocol = value; UpdateComponentProps(); }
		}

		private int _SctpChannelCount;
		/// <summary>
		/// FromSDPMediaDescription supplies 65535; a remote sctpmap asking for more streams is only
		/// logged.
		/// </summary>
		internal int SctpChannelCount
		{
			get { return _SctpChannelCount; }
			private set { _SctpChannelCount = value; UpdateComponentProps(); }
		}

		private int _SctpPort;
		internal int SctpPort
		{
			get { return _SctpPort; }
			private set { _SctpPort = value; UpdateComponentProps(); }
		}

		private long _SctpMaxMessageSize;
		internal long SctpMaxMessageSize
		{
			get { return _SctpMaxMessageSize; }
			private set { _SctpMaxMessageSize = value; UpdateComponentProps(); }
		}

		private bool _SuppressPrivateCandidates;
		/// <summary>
		/// The three suppression flags go to each component, which applies them when it updates its
		/// candidates.
		/// </summary>
		internal bool SuppressPrivateCandidates
		{
			get { return _SuppressPrivateCandidates; }
			set { _SuppressPrivateCandidates = value; UpdateComponentProps(); }
		}

		private bool _SuppressPublicCandidates;
		internal bool SuppressPublicCandidates
		{
			get { return _SuppressPublicCandidates; }
			set { _SuppressPublicCandidates = value; UpdateComponentProps(); }
		}

		private bool _SuppressRelayCandidates;
		internal bool SuppressRelayCandidates
		{
			get { return _SuppressRelayCandidates; }
			set { _SuppressRelayCandidates = value; UpdateComponentProps(); }
		}

		private int _KeepAliveInterval;
		internal int KeepAliveInterval
		{
			get { return _KeepAliveInterval; }
			set { _KeepAliveInterval = value; UpdateComponentProps(); }
		}

		private int _DeadStreamTimeout;
		internal int DeadStreamTimeout
		{
			get { return _DeadStreamTimeout; }
			set { _DeadStreamTimeout = value; UpdateComponentProps(); }
		}

		/// <summary>
		/// When true, SendReport skips the periodic reports triggered from SendReportIfNeeded;
		/// explicit SendRTCP calls and the goodbye in SendBye still go out.
		/// </summary>
		internal bool DisableAutomaticReports { get; set; }

		/// <summary>
		/// Each address is paired with a host candidate's port to make a server-reflexive candidate
		/// at once, without asking a STUN server.
		/// </summary>
		internal string[] PublicIPAddresses { get; set; }

		/// <summary>
		/// When non-null, CreateSocket binds a virtual socket on the adapter with the matching IP
		/// address instead of a real UDP socket.
		/// </summary>
		internal VirtualAdapter[] VirtualAdapters { get; set; }

		/// <summary>
		/// Own SSRC, stamped on outgoing RTP and RTCP; the constructor replaces a value of zero or
		/// below with a random one.
		/// </summary>
		internal long SynchronizationSource { get; set; }

		/// <summary>
		/// Read during host candidate start-up; an empty array means no STUN binding or TURN
		/// allocate requests are sent.
		/// </summary>
		internal TransportAddress[] ServerAddresses { get; private set; }

		internal RtpMode RtpMode { get; private set; }

		internal Direction Direction { get; private set; }

		internal ICEComponent[] Components { get; private set; }

		/// <summary>
		/// Component id 1, at index 0, carries RTP in every layout.
		/// </summary>
		private ICEComponent RtpComponent { get { return Components[0]; } }

		/// <summary>
		/// With RTP/RTCP multiplexing or SCTP there is one component, so RTCP falls back to the RTP
		/// component; otherwise component id 2 carries it.
		/// </summary>
		private ICEComponent RtcpComponent { get { return (Components.Length == 1 ? Components[0] : Components[1]); } }

		/// <summary>
		/// SCTP streams are always built with a single component, so SCTP traffic uses index 0.
		/// </summary>
		private ICEComponent SctpComponent { get { return Components[0]; } }

		/// <summary>
		/// Written into the SDP media line as port 0, and set by FromSDPMediaDescription when the
		/// remote line has port 0.
		/// </summary>
		public bool Disabled { get; set; }

		/// <summary>
		/// The list properties hand out array copies, so a caller that changes the returned array
		/// does not change the stream.
		/// </summary>
		private List<EncryptionMode> _EncryptionModes = new List<EncryptionMode>();
		public EncryptionMode[] EncryptionModes { get { return _EncryptionModes.ToArray(); } }

		private List<SDPCryptoAttribute> _CryptoAttributes = new List<SDPCryptoAttribute>();
		public SDPCryptoAttribute[] CryptoAttributes { get { return _CryptoAttributes.ToArray(); } }

		public EncryptionRole EncryptionRole { get; private set; }

		private List<ICEMediaFormat> _MediaFormats = new List<ICEMediaFormat>();
		public ICEMediaFormat[] MediaFormats { get { return _MediaFormats.ToArray(); } }

		public bool Completed { get; private set; }
		/// <summary>
		/// Marks each component completed before the stream itself; once Completed is true, new
		/// STUN bind and TURN allocate requests are refused and their failure handlers stop
		/// retrying.
		/// </summary>
		public void SetCompleted()
		{
			foreach (ICEComponent component in Components)
			{
				component.SetCompleted();
			}
			Completed = true;
		}

		/// <summary>
		/// Fixed at construction; decides whether one or two components exist and whether host
		/// candidates come in pairs.
		/// </summary>
		internal bool MultiplexRtpRtcp { get; private set; }

		/// <summary>
		/// Number of slots in the resend ring buffer _SentPackets; the constructor turns a negative
		/// value into 100.
		/// </summary>
		internal int SendNackBufferLength { get; set; }

		/// <summary>
		/// Passed to each real UdpSocket created by CreateSocket.
		/// </summary>
		internal int MaxQueuedPackets = -1;

		/// <summary>
		/// GatherHostCandidates draws host ports from PortMin to PortMax, so these must describe
		/// the intended range before candidate discovery starts.
		/// </summary>
		internal int PortMin = -1;

		internal int PortMax = -1;

		/// <summary>
		/// Keys under which the bind and allocate args ride on each send-request args, so the
		/// success and failure handlers can recover which request they belong to.
		/// </summary>
		private string ServerAllocateArgsKey = "fm.icelink.icemediastream.serverallocateargs";

		private string ServerBindArgsKey = "fm.icelink.icemediastream.serverbindArgs";

		public ICEMediaStream
		(
			TransportAddress[] serverAddresses,
			ICEMediaFormat[] mediaFormats,
			string sdpMediaType,
			StreamProtocol protocol,
			RtpMode rtpMode,
			Direction direction,
			EncryptionMode[] encryptionModes,
			EncryptionRole encryptionRole,
			bool offerDtls,
			bool multiplexRtpRtcp,
			string sctpProtocol,
			int sctpChannelCount,
			int sctpPort,
			long sctpMaxMessageSize,
			long synchronizationSource,
			int index,
			int sendNackBufferLength
		)
		{
			// Null server addresses, media formats or media type stop construction;
			// encryptionModes has no null check but is iterated and added below, so it must not be
			// null either.
			if (serverAddresses == null)
			{
				throw new Exception("serverAddresses cannot be null.");
			}
			if (mediaFormats == null)
			{
				throw new Exception("mediaFormats cannot be null.");
			}
			if (sdpMediaType == null)
			{
				throw new Exception("sdpMediaType cannot be null.");
			}

			// A DTLS offer survives only if every requested mode is Default; for example {Default,
			// NullWeak} turns offerDtls off, and an SCTP stream built that way then fails the DTLS
			// check below.
			if (offerDtls)
			{
				foreach (EncryptionMode encryptionMode in encryptionModes)
				{
					if (encryptionMode != EncryptionMode.Default)
					{
						offerDtls = false;
					}
				}
			}

			// A nonpositive SSRC is replaced by one built from four random bytes.
			if (synchronizationSource <= 0)
			{
				byte[] ssr = new byte[4];
				LockedRandomizer.NextBytes(ssr);
				synchronizationSource = BitAssistant.ToLongFromIntegerNetwork(ssr, 0);
			}

			SynchronizationSource = synchronizationSource;
			ServerAddresses = serverAddresses;
			SdpMediaType = sdpMediaType;
			Index = index;
			RtpMode = rtpMode;
			Direction = direction;
			Protocol = protocol;
			// The check runs after offerDtls may have been cleared above, so SCTP with any
			// non-Default encryption mode ends here with an exception.
			if (protocol == StreamProtocol.Sctp && !offerDtls)
			{
				throw new Exception("SCTP streams require DTLS.");
			}
			_EncryptionModes.AddRange(encryptionModes);
			_MediaFormats.AddRange(mediaFormats);
			EncryptionRole = encryptionRole;
			OfferDtls = offerDtls;
			MultiplexRtpRtcp = multiplexRtpRtcp;
			SctpProtocol = sctpProtocol;
			SctpChannelCount = sctpChannelCount;
			SctpPort = sctpPort;
			SctpMaxMessageSize = sctpMaxMessageSize;

			// Only negative lengths fall back to 100; zero is kept as given and sizes the ring
			// buffer accordingly.
			if (sendNackBufferLength < 0)
			{
				sendNackBufferLength = 100;
			}
			SendNackBufferLength = sendNackBufferLength;
			_SentPackets = new byte[sendNackBufferLength][];

			// Runs after the caller's modes are added, so an empty list still ends with Default
			// and InitializeEncryption creates an SDES attribute for it.
			if (_EncryptionModes.Count == 0)
			{
				_EncryptionModes.Add(EncryptionMode.Default);
			}

			// One component when RTP and RTCP share a transport or the stream is SCTP, two
			// otherwise; component ids are 1 and 2, and FetchComponentById relies on id minus one
			// being the array index.
			if (MultiplexRtpRtcp || Protocol == StreamProtocol.Sctp)
			{
				Components = new ICEComponent[] {
					new ICEComponent(1)
				};
			}
			else
			{
				Components = new ICEComponent[] {
					new ICEComponent(1),
					new ICEComponent(2)
				};
			}

			// Pushes every setting in one pass, since the setter calls made earlier in the
			// constructor ran while Components was null and reached no component.
			UpdateComponentProps();
		}

		/// <summary>
		/// Set in the constructor after the Default-only check; SetFingerprintAttribute can clear
		/// it.
		/// </summary>
		public bool OfferDtls { get; private set; }

		public SDPFingerprintAttribute FingerprintAttribute
		{
			get
			{
				// Built anew on each read and only when both algorithm and fingerprint are set;
				// ToSDPMediaDescription treats a non-null value as a DTLS offer.
				if (DtlsLocalFingerprintAlgorithm != null && DtlsLocalFingerprint != null)
				{
					return new SDPFingerprintAttribute(DtlsLocalFingerprintAlgorithm, DtlsLocalFingerprint);
				}
				return null;
			}
		}

		/// <summary>
		/// The On delegates are invoked without null checks by the Process and Raise methods, so
		/// the owner must assign each one before components begin to raise events.
		/// </summary>
		internal SingleAction<ICEMediaStream> OnDeadStream { get; set; }

		internal SingleAction<ICEMediaStream> OnRelayFailure { get; set; }

		internal Action4<STUNMessage, ICECandidate, TransportAddress, bool> OnSTUNRequest { get; set; }

		internal Action5<RTPPacket, ICECandidate, TransportAddress, ICEMediaFormat, ICEMediaStream> OnRTPPacket { get; set; }

		internal Action4<RTCPPacket[], ICECandidate, TransportAddress, ICEMediaStream> OnRTCPPackets { get; set; }

		internal Action3<SCTPMessage, int, ICEMediaStream> OnSCTPMessage { get; set; }

		internal DoubleAction<RTCPPacket[], ICEMediaStream> OnSendRTCPPackets { get; set; }

		internal SingleAction<ICECandidate> OnLocalCandidate { get; set; }

		internal SingleAction<string> OnPeerClose { get; set; }

		internal EmptyAction OnDTLSFinished { get; set; }

		internal EmptyAction OnSCTPFinished { get; set; }

		internal SingleAction<byte[]> OnDTLSRemoteCertificate { get; set; }

		/// <summary>
		/// The overloads fan out from all components to one component; a null array is ignored,
		/// which is what makes the calls during construction harmless.
		/// </summary>
		public void UpdateComponentProps()
		{
			UpdateComponentProps(Components);
		}

		public void UpdateComponentProps(ICEComponent[] components)
		{
			if (components != null)
			{
				foreach (ICEComponent component in components)
				{
					UpdateComponentProps(component);
				}
			}
		}

		/// <summary>
		/// Copies every stream-level setting onto one component and then has it refresh its
		/// candidates; MediaFormats is a fresh array, so the component gets a snapshot.
		/// </summary>
		private void UpdateComponentProps(ICEComponent component)
		{
			component.Role = Role;
			component.UseDtls = UseDtls;
			component.MediaStreamIndex = Index;
			component.Cname = Cname;
			component.Username = Username;
			component.Password = Password;
			component.TieBreaker = TieBreaker;
			component.DisableKeepAliveThread = DisableKeepAliveThread;
			component.SdpMediaType = SdpMediaType;
			component.DtlsLocalFingerprintAlgorithm = DtlsLocalFingerprintAlgorithm;
			component.DtlsLocalFingerprint = DtlsLocalFingerprint;
			component.DtlsRemoteFingerprintAlgorithm = DtlsRemoteFingerprintAlgorithm;
			component.DtlsRemoteFingerprint = DtlsRemoteFingerprint;
			component.Protocol = Protocol;
			component.SctpProtocol = SctpProtocol;
			component.SctpChannelCount = SctpChannelCount;
			component.SctpPort = SctpPort;
			component.SctpMaxMessageSize = SctpMaxMessageSize;
			component.SuppressPrivateCandidates = SuppressPrivateCandidates;
			component.SuppressPublicCandidates = SuppressPublicCandidates;
			component.SuppressRelayCandidates = SuppressRelayCandidates;
			component.KeepAliveInterval = KeepAliveInterval;
			component.DeadStreamTimeout = DeadStreamTimeout;
			component.MediaFormats = MediaFormats;
			component.UpdateCandidateProps();
		}

		/// <summary>
		/// Wires each component's events to this stream's Process methods, so component events
		/// reach the owner only through the On delegates; it also lets each component set its
		/// candidates' callbacks.
		/// </summary>
		public void SetComponentCallbacks()
		{
			SetComponentCallbacks(Components);
		}

		public void SetComponentCallbacks(ICEComponent[] components)
		{
			if (components != null)
			{
				foreach (ICEComponent component in components)
				{
					SetComponentCallbacks(component);
				}
			}
		}

		private void SetComponentCallbacks(ICEComponent component)
		{
			component.OnRelayFailure = new EmptyAction(ProcessRelayFailure);
			component.OnDeadComponent = new EmptyAction(ProcessDeadComponent);
			component.OnSTUNRequest = new Action4<STUNMessage, ICECandidate, TransportAddress, bool>(ProcessSTUNRequest);
			component.OnRTCPPackets = new Action3<RTCPPacket[], ICECandidate, TransportAddress>(ProcessRTCPPackets);
			component.OnRTPPacket = new Action3<RTPPacket, ICECandidate, TransportAddress>(ProcessRTPPacket);
			component.OnSCTPMessage = new DoubleAction<SCTPMessage, int>(ProcessSCTPMessage);
			component.OnDTLSEncryptionMode = new SingleAction<EncryptionMode>(ProcessDTLSEncryptionMode);
			component.OnDTLSFinished = new EmptyAction(ProcessDTLSFinished);
			component.OnSCTPFinished = new EmptyAction(ProcessSCTPFinished);
			component.OnDTLSRemoteCertificate = new SingleAction<byte[]>(ProcessDTLSRemoteCertificate);
			component.OnPeerClose = new SingleAction<string>(RaisePeerClose);
			component.SetCandidateCallbacks();
		}

		/// <summary>
		/// Ids are 1-based; asking for id 2 on a single-component stream goes past the array and
		/// throws.
		/// </summary>
		internal ICEComponent FetchComponentById(int id)
		{
			return Components[id - 1];
		}

		/// <summary>
		/// Modes reported by a component during DTLS are appended as they arrive, so the list can
		/// grow past what was negotiated in SDP and can hold duplicates.
		/// </summary>
		private void ProcessDTLSEncryptionMode(EncryptionMode encryptionMode)
		{
			_EncryptionModes.Add(encryptionMode);
		}

		private void ProcessDTLSFinished()
		{
			OnDTLSFinished();
		}

		private void ProcessSCTPFinished()
		{
			OnSCTPFinished();
		}

		private void ProcessDTLSRemoteCertificate(byte[] remoteCertificate)
		{
			OnDTLSRemoteCertificate(remoteCertificate);
		}

		internal Certificate DtlsCertificate { get; set; }
		internal CipherSuite[] DtlsCipherSuites { get; set; }
		internal ProtocolVersion DtlsServerMinVersion { get; set; }
		internal ProtocolVersion DtlsServerMaxVersion { get; set; }
		internal ProtocolVersion DtlsClientVersion { get; set; }

		/// <summary>
		/// Only acts with DTLS: a server side becomes Passive and a client Active, and each
		/// component gets the new role. Without DTLS the role is left as it was.
		/// </summary>
		public void UpdateEncryption(bool isServer)
		{
			if (UseDtls)
			{
				if (isServer)
				{
					EncryptionRole = EncryptionRole.Passive;
				}
				else
				{
					EncryptionRole = EncryptionRole.Active;
				}
				foreach (ICEComponent component in Components)
				{
					component.UpdateDtls(EncryptionRole);
				}
			}
		}

		/// <summary>
		/// With DTLS, DtlsCertificate must be set first; each component gets its own clone, and the
		/// local fingerprint is the SHA-256 of the certificate. SDES attributes are then made for
		/// the listed SRTP modes whether or not DTLS is used, and they are appended, so a second
		/// call adds a second set.
		/// </summary>
		public void InitializeEncryption(bool useDtls)
		{
			UseDtls = useDtls;
			if (UseDtls)
			{
				foreach (ICEComponent component in Components)
				{
					component.InitializeDtls(EncryptionRole, Role, EncryptionModes, DtlsCertificate.Clone(), DtlsCipherSuites, DtlsServerMinVersion, DtlsServerMaxVersion, DtlsClientVersion);
				}
				DtlsLocalFingerprintAlgorithm = "sha-256";
				DtlsLocalFingerprint = DtlsCertificate.ToX509().GetSha256FingerprintString();
			}

			List<SDPCryptoAttribute> cryptoAttributes = new List<SDPCryptoAttribute>();
			foreach (EncryptionMode encryptionMode in EncryptionModes)
			{
				// Only the four SRTP suites get keys; the Null mode has no key material and no
				// crypto attribute.
				if (encryptionMode == EncryptionMode.Default || encryptionMode == EncryptionMode.Aes128Weak || encryptionMode == EncryptionMode.NullStrong || encryptionMode == EncryptionMode.NullWeak)
				{
					// A 16-byte key and a 14-byte salt, that is a 128-bit AES key and a 112-bit
					// salt, fresh for each attribute.
					byte[] key = GetRandomBytes(16);
					byte[] salt = GetRandomBytes(14);
					string cryptoSuite = SDPCryptoSuite.GetCryptoSuite(encryptionMode);
					// Every generated attribute carries tag 1.
					cryptoAttributes.Add(new SDPCryptoAttribute(1, cryptoSuite).SetKeySalt(key, salt));
				}
			}
			_CryptoAttributes.AddRange(cryptoAttributes.ToArray());
		}

		/// <summary>
		/// Keys and salts come from the framework's cryptographic random number generator, created
		/// and disposed on each call.
		/// </summary>
		private static byte[] GetRandomBytes(int length)
		{
			byte[] bytes = new byte[length];
			using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return bytes;
		}

		/// <summary>
		/// Only the RTP component is refreshed; with a separate RTCP component, that component
		/// keeps the old format list until some other setter pushes all properties again.
		/// </summary>
		public void AddMediaFormat(ICEMediaFormat format)
		{
			_MediaFormats.Add(format);
			UpdateComponentProps(RtpComponent);
		}

		public bool RemoveMediaFormat(ICEMediaFormat format)
		{
			bool removed = _MediaFormats.Remove(format);
			UpdateComponentProps(RtpComponent);
			return removed;
		}

		public override string ToString()
		{
			return SdpMediaType;
		}

		/// <summary>
		/// Removes the mode and every crypto attribute whose suite maps to it; the loop walks the
		/// array copy, so removing from the list inside it does not disturb the iteration.
		/// </summary>
		internal void RemoveEncryptionMode(EncryptionMode encryptionMode)
		{
			_EncryptionModes.Remove(encryptionMode);
			foreach (SDPCryptoAttribute attribute in CryptoAttributes)
			{
				if (encryptionMode == SDPCryptoSuite.GetEncryptionMode(attribute.CryptoSuite))
				{
					_CryptoAttributes.Remove(attribute);
				}
			}
		}

		/// <summary>
		/// Replaces the list with the caller's own list object rather than copying it, so later
		/// changes to that list show up here.
		/// </summary>
		private void SetCryptoAttributes(List<SDPCryptoAttribute> cryptoAttributes)
		{
			_CryptoAttributes = cryptoAttributes;
		}

		/// <summary>
		/// Used for streams parsed from SDP: the fingerprint the description carried is stored in
		/// the local fields, so FingerprintAttribute reports it back when the stream is turned into
		/// SDP again.
		/// </summary>
		private void SetFingerprintAttribute(SDPFingerprintAttribute fingerprintAttribute)
		{
			if (fingerprintAttribute == null)
			{
				OfferDtls = false;
			}
			else
			{
				DtlsLocalFingerprint = fingerprintAttribute.Fingerprint;
				DtlsLocalFingerprintAlgorithm = fingerprintAttribute.HashFunction;
			}
		}

		/// <summary>
		/// A missing remote fingerprint turns DTLS off for this stream and its components;
		/// otherwise the peer fingerprint is stored for the components to check against.
		/// </summary>
		public void SetRemoteFingerprintAttribute(SDPFingerprintAttribute fingerprintAttribute)
		{
			if (fingerprintAttribute == null)
			{
				UseDtls = false;
			}
			else
			{
				DtlsRemoteFingerprint = fingerprintAttribute.Fingerprint;
				DtlsRemoteFingerprintAlgorithm = fingerprintAttribute.HashFunction;
			}
		}

		public SDPMediaDescription ToSDPMediaDescription()
		{
			return ToSDPMediaDescription(this);
		}

		public static SDPMediaDescription ToSDPMediaDescription(ICEMediaStream mediaStream)
		{
			SDPMedia media = null;
			// A stream counts as secure with a fingerprint or any SDES attribute; that choice
			// picks the secure or plain RTP profile name below.
			bool secure = mediaStream.FingerprintAttribute != null || mediaStream.CryptoAttributes.Length > 0;
			if (mediaStream.Protocol == StreamProtocol.Sctp)
			{
				string transportProtocol = SDPSctpMedia.DtlsSctpTransportProtocol;
				// The media line carries placeholder ports, 9 for SCTP and 1 for RTP, with 0
				// marking a disabled stream; real addresses travel in ICE candidates.
				media = new SDPSctpMedia(mediaStream.SdpMediaType, (mediaStream.Disabled ? 0 : 9), transportProtocol, mediaStream.SctpPort.ToString());
			}
			else
			{
				// Payload types are listed in MediaFormats order, so the first format added is the
				// first offered.
				int[] rtpPayloadTypes = new int[mediaStream.MediaFormats.Length];
				for (int i = 0; i < mediaStream.MediaFormats.Length; i++)
				{
					rtpPayloadTypes[i] = mediaStream.MediaFormats[i].RtpPayloadType;
				}
				string transportProtocol = SDPRtpAvpMedia.FromRtpMode(mediaStream.RtpMode, secure);
				media = new SDPRtpAvpMedia(mediaStream.SdpMediaType, (mediaStream.Disabled ? 0 : 1), transportProtocol, rtpPayloadTypes);
			}

			SDPMediaDescription mediaDescription = new SDPMediaDescription(media);

			if (mediaStream.Protocol == StreamProtocol.Rtp)
			{
				// The rtcp attribute and the connection line carry placeholder values, like the
				// media line's port.
				mediaDescription.AddMediaAttribute(new SDPRtcpAttribute(1, "0.0.0.0"));
			}
			mediaDescription.ConnectionData = new SDPConnectionData("0.0.0.0");

			mediaDescription.AddMediaAttribute(new SDPIceUfragAttribute(mediaStream.Username));
			mediaDescription.AddMediaAttribute(new SDPIcePasswordAttribute(mediaStream.Password));

			// Direction and rtcp-mux attributes are written only for RTP; SCTP streams carry
			// neither.
			if (mediaStream.Protocol == StreamProtocol.Rtp)
			{
				if (mediaStream.Direction == VALMEBEX.IceLink.Direction.SendReceive)
				{
					mediaDescription.AddMediaAttribute(new SDPSendReceiveAttribute());
				}
				else if (mediaStream.Direction == VALMEBEX.IceLink.Direction.SendOnly)
				{
					mediaDescription.AddMediaAttribute(new SDPSendOnlyAttribute());
				}
				else if (mediaStream.Direction == VALMEBEX.IceLink.Direction.ReceiveOnly)
				{
					mediaDescription.AddMediaAttribute(new SDPReceiveOnlyAttribute());
				}
				else if (mediaStream.Direction == VALMEBEX.IceLink.Direction.Inactive)
				{
					mediaDescription.AddMediaAttribute(new SDPInactiveAttribute());
				}

				if (mediaStream.MultiplexRtpRtcp)
				{
					mediaDescription.AddMediaAttribute(new SDPRtcpMuxAttribute());
				}
			}

			SDPFingerprintAttribute fingerprintAttribute = mediaStream.FingerprintAttribute;
			if (fingerprintAttribute != null)
			{
				mediaDescription.AddMediaAttribute(fingerprintAttribute);
				// The setup attribute follows EncryptionRole: Default offers actpass, letting the
				// peer pick, while Active and Passive state a fixed side.
				if (mediaStream.EncryptionRole == EncryptionRole.Default)
				{
					mediaDescription.AddMediaAttribute(new SDPSetupAttribute(SDPSetup.ActPass));
				}
				else if (mediaStream.EncryptionRole == EncryptionRole.Active)
				{
					mediaDescription.AddMediaAttribute(new SDPSetupAttribute(SDPSetup.Active));
				}
				else if (mediaStream.EncryptionRole == EncryptionRole.Passive)
				{
					mediaDescription.AddMediaAttribute(new SDPSetupAttribute(SDPSetup.Passive));
				}
			}
			else if (mediaStream.Protocol == StreamProtocol.Sctp)
			{
				throw new Exception("SCTP streams must have a fingerprint attribute.");
			}

			// SDES crypto attributes are written only when no fingerprint is present, so a
			// description carries DTLS or SDES keying but not both.
			if (fingerprintAttribute == null)
			{
				foreach (SDPCryptoAttribute cryptoAttribute in mediaStream.CryptoAttributes)
				{
					mediaDescription.AddMediaAttribute(cryptoAttribute);
				}
			}

			// SCTP streams describe the association through sctpmap; RTP streams list an rtpmap
			// for each format and an ssrc line carrying the CNAME.
			if (mediaStream.Protocol == StreamProtocol.Sctp)
			{
				mediaDescription.AddMediaAttribute(new SDPSctpMapAttribute(mediaStream.SctpPort, mediaStream.SctpProtocol, 1024)); //1024 is the fixed number of streams each endpoint MUST be able to support, http://tools.ietf.org/html/rfc4960#section-5.1.2
			}
			else
			{
				if (mediaStream.MediaFormats.Length == 0)
				{
					Log.Error(String.Format("No media formats/codecs were defined for {0} stream!", mediaStream.SdpMediaType));
				}
				foreach (ICEMediaFormat mediaFormat in mediaStream.MediaFormats)
				{
					SDPRtpMapAttribute rtpMapAttribute = new SDPRtpMapAttribute(mediaFormat.RtpPayloadType, mediaFormat.EncodingName, mediaFormat.ClockRate, mediaFormat.EncodingParameters);
					mediaDescription.AddMediaAttribute(rtpMapAttribute);
				}

				mediaDescription.AddMediaAttribute(new SDPSsrcAttribute(mediaStream.SynchronizationSource, "cname", mediaStream.Cname));
			}

			return mediaDescription;
		}

		/// <summary>
		/// Parses session-level attributes first and media-level ones second, writing both into the
		/// same variables, so a media-level value overrides a session-level one and among
		/// duplicates the last one wins. Crypto attributes are the exception, because both levels
		/// are collected into one list.
		/// </summary>
		public static ICEMediaStream FromSDPMediaDescription(SDPMediaDescription mediaDescription, SDPMessage message, TransportAddress[] serverAddresses, int index, int sendNackBufferLength)
		{
			List<SDPRtpMapAttribute> rtpMapAttributes = new List<SDPRtpMapAttribute>();
			List<SDPCryptoAttribute> cryptoAttributes = new List<SDPCryptoAttribute>();
			SDPFingerprintAttribute fingerprintAttribute = null;
			SDPIceUfragAttribute iceUfragAttribute = null;
			SDPIcePasswordAttribute icePasswordAttribute = null;
			SDPSetupAttribute setupAttribute = null;
			SDPRtcpMuxAttribute rtcpMuxAttribute = null;
			SDPSctpMapAttribute sctpMapAttribute = null;
			SDPSctpMaxMessageSizeAttribute sctpMaxMessageSizeAttribute = null;
			SDPSsrcAttribute ssrcAttribute = null;
			// SendReceive is assumed when neither level carries a direction attribute.
			Direction direction = Direction.SendReceive;

			foreach (SDPAttribute attribute in message.SessionAttributes)
			{
				if (attribute is SDPCryptoAttribute)
				{
					cryptoAttributes.Add((SDPCryptoAttribute)attribute);
				}
				else if (attribute is SDPFingerprintAttribute)
				{
					fingerprintAttribute = (SDPFingerprintAttribute)attribute;
				}
				else if (attribute is SDPIceUfragAttribute)
				{
					iceUfragAttribute = (SDPIceUfragAttribute)attribute;
				}
				else if (attribute is SDPIcePasswordAttribute)
				{
					icePasswordAttribute = (SDPIcePasswordAttribute)attribute;
				}
				else if (attribute is SDPSetupAttribute)
				{
					setupAttribute = (SDPSetupAttribute)attribute;
				}
				else if (attribute is SDPSendReceiveAttribute)
				{
					direction = Direction.SendReceive;
				}
				else if (attribute is SDPSendOnlyAttribute)
				{
					direction = Direction.SendOnly;
				}
				else if (attribute is SDPReceiveOnlyAttribute)
				{
					direction = Direction.ReceiveOnly;
				}
				else if (attribute is SDPInactiveAttribute)
				{
					direction = Direction.Inactive;
				}
			}

			foreach (SDPAttribute attribute in mediaDescription.MediaAttributes)
			{
				if (attribute is SDPRtpMapAttribute)
				{
					rtpMapAttributes.Add((SDPRtpMapAttribute)attribute);
				}
				else if (attribute is SDPCryptoAttribute)
				{
					cryptoAttributes.Add((SDPCryptoAttribute)attribute);
				}
				else if (attribute is SDPFingerprintAttribute)
				{
					fingerprintAttribute = (SDPFingerprintAttribute)attribute;
				}
				else if (attribute is SDPIceUfragAttribute)
				{
					iceUfragAttribute = (SDPIceUfragAttribute)attribute;
				}
				else if (attribute is SDPIcePasswordAttribute)
				{
					icePasswordAttribute = (SDPIcePasswordAttribute)attribute;
				}
				else if (attribute is SDPSetupAttribute)
				{
					setupAttribute = (SDPSetupAttribute)attribute;
				}
				else if (attribute is SDPRtcpMuxAttribute)
				{
					rtcpMuxAttribute = (SDPRtcpMuxAttribute)attribute;
				}
				else if (attribute is SDPSendReceiveAttribute)
				{
					direction = Direction.SendReceive;
				}
				else if (attribute is SDPSendOnlyAttribute)
				{
					direction = Direction.SendOnly;
				}
				else if (attribute is SDPReceiveOnlyAttribute)
				{
					direction = Direction.ReceiveOnly;
				}
				else if (attribute is SDPInactiveAttribute)
				{
					direction = Direction.Inactive;
				}
				else if (attribute is SDPSctpPortAttribute) { continue; } //unsupported media attribute
				else if (attribute is SDPSctpMaxMessageSizeAttribute)
				{
					sctpMaxMessageSizeAttribute = (SDPSctpMaxMessageSizeAttribute)attribute;
				}
				else if (attribute is SDPSctpMapAttribute)
				{
					sctpMapAttribute = (SDPSctpMapAttribute)attribute;
				}
				else if (attribute is SDPSsrcAttribute)
				{
					SDPSsrcAttribute ssrcSubAttribute = (SDPSsrcAttribute)attribute;
					// Only the ssrc line with the cname attribute is kept; other ssrc attributes
					// are ignored.
					if (ssrcSubAttribute.AttributeName == "cname")
					{
						ssrcAttribute = ssrcSubAttribute;
					}
				}
			}

			ICEMediaFormat[] mediaFormats = null;

			// Defaults used when the description leaves the SCTP values out.
			string sctpProtocol = "icelink";
			int sctpChannelCount = 65535;
			// The transport name decides the protocol: "DTLS/SCTP" contains "SCTP" and gives Sctp,
			// while "RTP/SAVPF" gives Rtp. The match is case-sensitive.
			StreamProtocol protocol = (mediaDescription.Media.TransportProtocol.IndexOf("SCTP") >= 0 ? StreamProtocol.Sctp : StreamProtocol.Rtp);
			if (protocol == StreamProtocol.Sctp)
			{
				//http://tools.ietf.org/html/rfc4960#section-5.1.2

				if (sctpMapAttribute != null)
				{
					sctpProtocol = sctpMapAttribute.SctpProtocol;
				}
				mediaFormats = new ICEMediaFormat[] { };
			}
			else
			{
				if (mediaDescription.Media.FormatDescription != null)
				{
					// Payload types without an rtpmap are filled from the registered static table.
					// For "0 8 96" with an rtpmap only for 96, types 0 and 8 are looked up; an
					// unknown type without an rtpmap is only logged, and non-numeric tokens are
					// skipped.
					string[] payloadTypes = mediaDescription.Media.FormatDescription.Split(' ');
					foreach (string payloadType in payloadTypes)
					{
						int rtpPayloadType = -1;
						if (ParseAssistant.TryParseIntegerValue(payloadType, out rtpPayloadType))
						{
							if (!HasRtpMap(rtpMapAttributes, rtpPayloadType))
							{
								SDPRtpMapAttribute registeredRtpMapAttribute = SDPRtpMapAttribute.FromRegisteredPayloadType(rtpPayloadType);
								if (registeredRtpMapAttribute != null)
								{
									rtpMapAttributes.Add(registeredRtpMapAttribute);
								}
								else
								{
									Log.Warn(String.Format("Remote media stream ({0}) has unknown RTP payload type and no corresponding RTP mapping.", mediaDescription.Media.MediaType));
								}
							}
						}
					}
				}
				// Formats follow the rtpmap list: explicit rtpmaps in attribute order, then the
				// registered ones added above. An rtpmap for a type missing from the media line
				// still becomes a format.
				mediaFormats = new ICEMediaFormat[rtpMapAttributes.Count];
				for (int i = 0; i < rtpMapAttributes.Count; i++)
				{
					SDPRtpMapAttribute rtpMapAttribute = rtpMapAttributes[i];
					mediaFormats[i] = new ICEMediaFormat(rtpMapAttribute.PayloadType, rtpMapAttribute.EncodingName, rtpMapAttribute.ClockRate, rtpMapAttribute.EncodingParameters);
				}
			}

			// Each known SDES suite maps to one mode; unknown suites add nothing.
			List<EncryptionMode> encryptionModes = new List<EncryptionMode>();
			bool offerDtls = (fingerprintAttribute != null);
			foreach (SDPCryptoAttribute cryptoAttribute in cryptoAttributes)
			{
				if (cryptoAttribute.CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA180)
				{
					encryptionModes.Add(EncryptionMode.Default);
				}
				else if (cryptoAttribute.CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA132)
				{
					encryptionModes.Add(EncryptionMode.Aes128Weak);
				}
				else if (cryptoAttribute.CryptoSuite == SDPCryptoSuite.NULLHMACSHA180)
				{
					encryptionModes.Add(EncryptionMode.NullStrong);
				}
				else if (cryptoAttribute.CryptoSuite == SDPCryptoSuite.NULLHMACSHA132)
				{
					encryptionModes.Add(EncryptionMode.NullWeak);
				}
			}
			// With no usable crypto and no fingerprint the stream is marked Null, which keeps the
			// constructor from adding Default in its place.
			if (encryptionModes.Count == 0 && !offerDtls)
			{
				encryptionModes.Add(EncryptionMode.Null);
			}

			EncryptionRole encryptionRole = EncryptionRole.Default;
			// actpass or a missing setup attribute both leave the role at Default.
			if (setupAttribute != null)
			{
				if (setupAttribute.Setup == SDPSetup.Active)
				{
					encryptionRole = EncryptionRole.Active;
				}
				else if (setupAttribute.Setup == SDPSetup.Passive)
				{
					encryptionRole = EncryptionRole.Passive;
				}
			}

			// RTP-only and SCTP-only defaults; each branch below overwrites only its own
			// protocol's values.
			RtpMode rtpMode = RtpMode.Extended;
			bool multiplexRtpRtcp = false;
			int sctpPort = 5000;
			long sctpMaxMessageSize = 65536;
			if (protocol == StreamProtocol.Sctp)
			{
				if (sctpMapAttribute != null)
				{
					sctpPort = sctpMapAttribute.Port;
					if (sctpChannelCount < sctpMapAttribute.Streams)
					{
						Log.Warn(String.Format("Remote client requests {0} inbound streams, while this client is setup to accept {1} streams.", sctpMapAttribute.Streams, sctpChannelCount));
					}
				}
				if (sctpMaxMessageSizeAttribute != null)
				{
					sctpMaxMessageSize = sctpMaxMessageSizeAttribute.MaxMessageSize;
				}
			}
			else
			{
				multiplexRtpRtcp = (rtcpMuxAttribute != null);
				rtpMode = SDPRtpAvpMedia.ToRtpMode(mediaDescription.Media.TransportProtocol);
			}

			// Without a cname ssrc line, zero is passed and the constructor makes up a random
			// SSRC.
			long synchronizationSource = 0;
			if (ssrcAttribute != null)
			{
				synchronizationSource = ssrcAttribute.SynchronizationSource;
			}

			ICEMediaStream mediaStream = new ICEMediaStream(
				serverAddresses,
				mediaFormats,
				mediaDescription.Media.MediaType,
				protocol,
				rtpMode,
				direction,
				encryptionModes.ToArray(),
				encryptionRole,
				offerDtls,
				multiplexRtpRtcp,
				sctpProtocol,
				sctpChannelCount,
				sctpPort,
				sctpMaxMessageSize,
				synchronizationSource,
				index,
				sendNackBufferLength
			);
			// The parsed crypto attribute list becomes the stream's list as is, including suites
			// that mapped to no mode.
			mediaStream.SetCryptoAttributes(cryptoAttributes);
			if (fingerprintAttribute != null)
			{
				mediaStream.SetFingerprintAttribute(fingerprintAttribute);
			}
			if (mediaDescription.Media.TransportPort == 0)
			{
				mediaStream.Disabled = true;
			}

			// These run after construction, so each setter pushes its value to the components
			// right away.
			if (ssrcAttribute != null)
			{
				mediaStream.Cname = ssrcAttribute.AttributeValue;
			}
			if (iceUfragAttribute != null)
			{
				mediaStream.Username = iceUfragAttribute.Ufrag;
			}
			if (icePasswordAttribute != null)
			{
				mediaStream.Password = icePasswordAttribute.Password;
			}
			return mediaStream;
		}

		/// <summary>
		/// Linear search; the rtpmap lists handled here are short.
		/// </summary>
		private static bool HasRtpMap(List<SDPRtpMapAttribute> rtpMapAttributes, int rtpPayloadType)
		{
			foreach (SDPRtpMapAttribute rtpMapAttribute in rtpMapAttributes)
			{
				if (rtpMapAttribute.PayloadType == rtpPayloadType)
				{
					return true;
				}
			}
			return false;
		}

		public static SDPMediaDescription[] ToSDPMediaDescriptions(ICEMediaStream[] mediaStreams)
		{
			List<SDPMediaDescription> mediaDescriptions = new List<SDPMediaDescription>();
			foreach (ICEMediaStream mediaStream in mediaStreams)
			{
				mediaDescriptions.Add(ToSDPMediaDescription(mediaStream));
			}
			return mediaDescriptions.ToArray();
		}

		/// <summary>
		/// Streams are numbered by their position in the description array; each is built with a
		/// send NACK buffer length of 0.
		/// </summary>
		public static ICEMediaStream[] FromSDPMediaDescriptions(SDPMediaDescription[] mediaDescriptions, SDPMessage message, TransportAddress[] serverAddresses)
		{
			int index = 0;
			List<ICEMediaStream> mediaStreams = new List<ICEMediaStream>();
			foreach (SDPMediaDescription mediaDescription in mediaDescriptions)
			{
				mediaStreams.Add(FromSDPMediaDescription(mediaDescription, message, serverAddresses, index++, 0));
			}
			return mediaStreams.ToArray();
		}

		/// <summary>
		/// Stored by DiscoverCandidates and read again when StartHostCandidates builds TURN
		/// allocate args for each host candidate.
		/// </summary>
		private string[] TurnUsernames;
		private string[] TurnRealms;
		private string[] TurnPasswords;

		/// <summary>
		/// Gathers host candidates for every local address, ranks them by adapter speed, then
		/// starts them. An address whose gathering throws is logged and skipped, so discovery
		/// continues on the remaining addresses.
		/// </summary>
		public void DiscoverCandidates(ICELocalAddress[] localAddresses, string[] turnUsernames, string[] turnRealms, string[] turnPasswords)
		{
			TurnUsernames = turnUsernames;
			TurnRealms = turnRealms;
			TurnPasswords = turnPasswords;

			List<ICEUdpHostCandidate> hostCandidates = new List<ICEUdpHostCandidate>();
			foreach (ICELocalAddress localAddress in localAddresses)
			{
				try
				{
					hostCandidates.AddRange(GatherHostCandidates(localAddress));
				}
				catch (Exception ex)
				{
					Log.Warn(String.Format("Could not gather host candidates from {0}.", localAddress.ToString()), ex);
				}
			}

			ICEUdpHostCandidate[] gatheredHostCandidates = hostCandidates.ToArray();
			AssignLocalPreferencesToHostCandidates(gatheredHostCandidates);
			StartHostCandidates(gatheredHostCandidates);
		}

		/// <summary>
		/// Three passes in order: add every candidate to its component, announce every host
		/// candidate, then start listening and contacting servers. All host candidates are
		/// therefore added and announced before any listener starts or any server request goes out.
		/// </summary>
		private void StartHostCandidates(ICEUdpHostCandidate[] hostCandidates)
		{
			foreach (ICEUdpHostCandidate hostCandidate in hostCandidates)
			{
				FetchComponentById(hostCandidate.ComponentId).AddCandidate(hostCandidate, Role);
			}

			foreach (ICEUdpHostCandidate hostCandidate in hostCandidates)
			{
				RaiseLocalCandidate(hostCandidate);
			}

			foreach (ICEUdpHostCandidate hostCandidate in hostCandidates)
			{
				hostCandidate.MessageBroker.StartListening();

				// Each host candidate sends both a STUN binding and a TURN allocate request; the
				// allocate path moves on to the next server itself when no credentials are given.
				if (ServerAddresses.Length > 0)
				{
					ServerBind(new ICEServerBindArgs(hostCandidate, ServerAddresses)
					{
						OnSuccess = new SingleAction<ICEServerBindSuccessArgs>(DiscoverCandidatesServerBindSuccess)
					});

					ServerAllocate(new ICEServerAllocateArgs(hostCandidate, ServerAddresses, TurnUsernames, TurnRealms, TurnPasswords)
					{
						OnSuccess = new SingleAction<ICEServerAllocateSuccessArgs>(DiscoverCandidatesServerAllocateSuccess)
					});
				}

				// Configured public addresses skip the server round-trip: a server-reflexive
				// candidate is built with the host port and fed straight into the normal
				// bind-success path.
				if (PublicIPAddresses != null)
				{
					foreach (string publicIPAddress in PublicIPAddresses)
					{
						TransportAddress publicAddress = new TransportAddress(publicIPAddress, hostCandidate.Port);
						ICEServerBindArgs serverBindArgs = new ICEServerBindArgs(hostCandidate, new TransportAddress[] { publicAddress })
						{
							OnSuccess = new SingleAction<ICEServerBindSuccessArgs>(DiscoverCandidatesServerBindSuccess)
						};
						ICEUdpServerReflexiveCandidate serverReflexiveCandidate = new ICEUdpServerReflexiveCandidate(publicIPAddress, hostCandidate.Port, hostCandidate.ComponentId, hostCandidate.SdpMediaType, hostCandidate.MediaStreamIndex, hostCandidate, publicAddress);
						RaiseServerBindSuccess(serverBindArgs, serverReflexiveCandidate);
					}
				}
			}
		}

		/// <summary>
		/// Picks random even ports until a bind succeeds. Multiplexed and SCTP streams need one
		/// port; otherwise the RTCP component also needs port + 1, and if that is taken the RTP
		/// socket is closed and another even port is drawn.
		/// </summary>
		private ICEUdpHostCandidate[] GatherHostCandidates(ICELocalAddress localAddress)
		{
			List<ICEUdpHostCandidate> hostCandidates = new List<ICEUdpHostCandidate>();
			int port = 0;
			bool addressInUse = true;
			List<string> usedPorts = new List<string>();
			// The address family of the local address decides whether the socket is created for
			// IPv6.
			bool ipv6 = (LocalNetwork.GetAddressType(localAddress.IPAddress) == AddressType.IPv6);
			// Halving the bounds and doubling the draw keeps ports even; with PortMin 5000 and
			// PortMax 5010 the draw lies between 2500 and 2506 before doubling. A port already
			// seen in use is not tried again, and the loop ends once a bind succeeds.
			while (addressInUse)
			{
				//RTP ports are even
				port = LockedRandomizer.Next(PortMin / 2, PortMax / 2 + 1) * 2;
				if (!usedPorts.Contains(port.ToString()))
				{
					UdpSocket socket = null;
					VirtualUdpSocket virtualSocket = null;
					CreateSocket(ipv6, localAddress.IPAddress, port, out socket, out virtualSocket, out addressInUse);
					if (addressInUse)
					{
						// Only even ports found in use are recorded; a failed RTCP port + 1 does
						// not record its even partner, so that partner can be drawn again.
						usedPorts.Add(port.ToString());
					}
					else if (MultiplexRtpRtcp || Protocol == StreamProtocol.Sctp)
					{
						hostCandidates.Add(new ICEUdpHostCandidate(socket, virtualSocket, Components[0].Id, Components[0].SdpMediaType, Components[0].MediaStreamIndex, localAddress.AdapterSpeed, localAddress.Mask, Protocol));
					}
					else
					{
						UdpSocket rtcpSocket = null;
						VirtualUdpSocket rtcpVirtualSocket = null;
						CreateSocket(ipv6, localAddress.IPAddress, port + 1, out rtcpSocket, out rtcpVirtualSocket, out addressInUse);
						if (addressInUse)
						{
							if (socket != null)
							{
								socket.Close();
							}
							if (virtualSocket != null)
							{
								virtualSocket.Close();
							}
						}
						else
						{
							hostCandidates.Add(new ICEUdpHostCandidate(socket, virtualSocket, Components[0].Id, Components[0].SdpMediaType, Components[0].MediaStreamIndex, localAddress.AdapterSpeed, localAddress.Mask, Protocol));
							hostCandidates.Add(new ICEUdpHostCandidate(rtcpSocket, rtcpVirtualSocket, Components[1].Id, Components[1].SdpMediaType, Components[1].MediaStreamIndex, localAddress.AdapterSpeed, localAddress.Mask, Protocol));
						}
					}
				}

				// Gives up once the count of ports found in use equals (PortMax − PortMin) / 2,
				// for example 5 for the range 5000 to 5010.
				if (usedPorts.Count == (PortMax - PortMin) / 2)
				{
					throw new Exception("All ports are in use.");
				}
			}
			return hostCandidates.ToArray();
		}

		/// <summary>
		/// Real sockets report through addressInUse whether the port was taken; virtual sockets
		/// always report it free, and a missing matching adapter throws instead.
		/// </summary>
		private void CreateSocket(bool ipv6, string ipAddress, int port, out UdpSocket socket, out VirtualUdpSocket virtualSocket, out bool addressInUse)
		{
			if (VirtualAdapters == null)
			{
				virtualSocket = null;
				socket = new UdpSocket(ipv6);
				socket.MaxQueuedPackets = MaxQueuedPackets;
				socket.Bind(ipAddress, port, out addressInUse);
			}
			else
			{
				socket = null;
				VirtualAdapter virtualAdapter = null;
				foreach (VirtualAdapter adapter in VirtualAdapters)
				{
					if (adapter.IPAddress == ipAddress)
					{
						virtualAdapter = adapter;
						break;
					}
				}
				if (virtualAdapter == null)
				{
					throw new Exception("Could not find matching virtual adapter.");
				}
				addressInUse = false;
				virtualSocket = new VirtualUdpSocket(virtualAdapter);
				virtualSocket.Bind(ipAddress, port);
			}
		}

		/// <summary>
		/// Scales adapter speeds linearly onto 0..65535. With speeds 100 and 1000 the range is 900
		/// and the scale about 72.8, so 100 maps to 0 and 1000 to 65535. If all speeds are equal
		/// the scale is zero and every candidate starts at 65535.
		/// </summary>
		private void AssignLocalPreferencesToHostCandidates(ICEUdpHostCandidate[] hostCandidates)
		{
			long minAdapterSpeed = -1;
			long maxAdapterSpeed = -1;
			for (int i = 0; i < hostCandidates.Length; i++)
			{
				long adapterSpeed = hostCandidates[i].AdapterSpeed;
				if (minAdapterSpeed == -1 || adapterSpeed < minAdapterSpeed)
				{
					minAdapterSpeed = adapterSpeed;
				}
				if (maxAdapterSpeed == -1 || adapterSpeed > maxAdapterSpeed)
				{
					maxAdapterSpeed = adapterSpeed;
				}
			}

			int maxLocalPreference = 65535;
			long adapterSpeedRange = maxAdapterSpeed - minAdapterSpeed;
			double scale = 0;
			if (adapterSpeedRange > 0)
			{
				scale = (double)maxLocalPreference / (double)adapterSpeedRange;
			}

			//local preferences must be unique
			Dictionary<string, object> assignedLocalPreferences = new Dictionary<string, object>();
			// Clashes are resolved by stepping down: RTP and RTCP candidates on one adapter both
			// start at 65535 and end as 65535 and 65534. At 0 the direction flips and values step
			// upward instead.
			foreach (ICEUdpHostCandidate hostCandidate in hostCandidates)
			{
				long relativeAdapterSpeed = hostCandidate.AdapterSpeed - minAdapterSpeed;
				if (scale == 0)
				{
					hostCandidate.LocalPreference = maxLocalPreference;
				}
				else
				{
					double localPreference = relativeAdapterSpeed * scale;
					hostCandidate.LocalPreference = (int)localPreference;
				}

				bool decrement = true;
				while (assignedLocalPreferences.ContainsKey(hostCandidate.LocalPreference.ToString()))
				{
					if (hostCandidate.LocalPreference == 0)
					{
						decrement = false;
					}
					int localPreference = hostCandidate.LocalPreference;
					if (decrement)
					{
						localPreference--;
					}
					else
					{
						localPreference++;
					}
					hostCandidate.LocalPreference = localPreference;
				}
				assignedLocalPreferences[hostCandidate.LocalPreference.ToString()] = new object();
			}
		}

		/// <summary>
		/// Adds the server-reflexive and relayed candidates from one allocation unless a component
		/// already has a candidate with the same redundancy key; only added candidates are
		/// announced.
		/// </summary>
		private void DiscoverCandidatesServerAllocateSuccess(ICEServerAllocateSuccessArgs e)
		{
			ICEComponent component = FetchComponentById(e.HostCandidate.ComponentId);
			if (!IsRedundant(e.ServerReflexiveCandidate, component))
			{
				component.AddCandidate(e.ServerReflexiveCandidate, Role);
				RaiseLocalCandidate(e.ServerReflexiveCandidate);
			}
			if (!IsRedundant(e.RelayedCandidate, component))
			{
				component.AddCandidate(e.RelayedCandidate, Role);
				RaiseLocalCandidate(e.RelayedCandidate);
			}
		}

		/// <summary>
		/// Same as the allocate path, for the single server-reflexive candidate a binding yields.
		/// </summary>
		private void DiscoverCandidatesServerBindSuccess(ICEServerBindSuccessArgs e)
		{
			ICEComponent component = FetchComponentById(e.HostCandidate.ComponentId);
			if (!IsRedundant(e.ServerReflexiveCandidate, component))
			{
				component.AddCandidate(e.ServerReflexiveCandidate, Role);
				RaiseLocalCandidate(e.ServerReflexiveCandidate);
			}
		}

		/// <summary>
		/// Redundancy is judged only by RedundancyKey equality against the component's current
		/// candidates.
		/// </summary>
		private bool IsRedundant(ICECandidate candidate, ICEComponent component)
		{
			foreach (ICECandidate existingCandidate in component.Candidates)
			{
				if (existingCandidate.RedundancyKey == candidate.RedundancyKey)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Entry point for a fresh allocation: attempt 0, no nonce, and the configured realm. Once
		/// the stream is completed no new allocation starts.
		/// </summary>
		private bool ServerAllocate(ICEServerAllocateArgs serverAllocateArgs)
		{
			if (Completed)
			{
				return false;
			}
			return ServerAllocate(serverAllocateArgs, 0, null, serverAllocateArgs.Realm);
		}

		private bool ServerAllocate(ICEServerAllocateArgs serverAllocateArgs, int attempt, string nonce, string realm)
		{
			// A server of the other address family is skipped in favour of the next server.
			if (LocalNetwork.GetAddressType(serverAllocateArgs.HostCandidate.IPAddress) != LocalNetwork.GetAddressType(serverAllocateArgs.ServerAddress.IPAddress))
			{
				return ServerAllocateNext(serverAllocateArgs);
			}

			// With neither username nor password, TURN is not tried on this server and the next
			// server is tried instead.
			if (string.IsNullOrEmpty(serverAllocateArgs.Username) && string.IsNullOrEmpty(serverAllocateArgs.Password))
			{
				return ServerAllocateNext(serverAllocateArgs);
			}

			STUNAllocateRequest request = new STUNAllocateRequest();
			request.SetRequestedTransport(new STUNRequestedTransportAttribute(STUNRequestedTransportAttribute.UdpProtocol));
			// The requested family follows the server's family so the relay address matches it.
			if (LocalNetwork.GetAddressType(serverAllocateArgs.ServerAddress.IPAddress) == AddressType.IPv6)
			{
				request.SetRequestedAddressFamily(new STUNRequestedAddressFamilyAttribute((int)STUNAddressFamily.IPv6));
			}
			request.SetEvenPort(new STUNEvenPortAttribute(false));
			request.SetUsername(new STUNUsernameAttribute(serverAllocateArgs.Username));

			bool hasRealm = false;
			if (!string.IsNullOrEmpty(realm))
			{
				hasRealm = true;
				request.SetRealm(new STUNRealmAttribute(realm));
			}

			bool hasNonce = false;
			if (!string.IsNullOrEmpty(nonce))
			{
				hasNonce = true;
				request.SetNonce(new STUNNonceAttribute(nonce));
			}

			// Integrity is added only once both realm and nonce are known, usually after a 401 has
			// supplied them; the first request goes without it. The long-term key is built from
			// username, realm and password.
			if (hasRealm && hasNonce)
			{
				request.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateLongTermKey(serverAllocateArgs.Username, realm, serverAllocateArgs.Password)));
			}

			// Up to five attempts per server; the failure handler below decides what to do when
			// they run out or an error arrives.
			ICESendRequestArgs sendRequestArgs = new ICESendRequestArgs(request, serverAllocateArgs.ServerAddress)
			{
				Attempt = attempt,
				MaxAttempts = 5,
				OnSuccess = new SingleAction<ICESendRequestSuccessArgs>(ServerAllocateSuccess),
				OnFailure = new SingleAction<ICESendRequestFailureArgs>(ServerAllocateFailure)
			};
			sendRequestArgs.SetDynamicValue(ServerAllocateArgsKey, serverAllocateArgs);
			serverAllocateArgs.HostCandidate.MessageBroker.SendRequest(sendRequestArgs);
			return true;
		}

		/// <summary>
		/// Moves to the next server address in place and restarts there; returns false once the
		/// list is exhausted so the caller can report the final failure.
		/// </summary>
		private bool ServerAllocateNext(ICEServerAllocateArgs serverAllocateArgs)
		{
			int nextIndex = serverAllocateArgs.Index + 1;
			if (nextIndex >= serverAllocateArgs.ServerAddresses.Length)
			{
				return false;
			}
			serverAllocateArgs.Index = nextIndex;
			ServerAllocate(serverAllocateArgs);
			return true;
		}

		/// <summary>
		/// Recovers the args stored with the request and removes them, and drops the failure once
		/// the stream is completed.
		/// </summary>
		private void ServerAllocateFailure(ICESendRequestFailureArgs e)
		{
			ICEServerAllocateArgs serverAllocateArgs = (ICEServerAllocateArgs)e.GetDynamicValue(ServerAllocateArgsKey);
			e.UnsetDynamicValue(ServerAllocateArgsKey);

			if (Completed)
			{
				return;
			}

			// After the last attempt the next server is tried; only when none is left are failure
			// and completion raised.
			if (e.Attempt >= e.MaxAttempts)
			{
				string message = String.Format("TURN allocate request to {0} from {1} for {2} stream failed after several attempts. {3}", serverAllocateArgs.ServerAddress.ToString(), serverAllocateArgs.HostCandidate.IPAddress, SdpMediaType, e.Exception.Message);
				Log.Debug(message);
				if (!ServerAllocateNext(serverAllocateArgs))
				{
					RaiseServerAllocateFailure(serverAllocateArgs, new Exception(message, e.Exception));
					RaiseServerAllocateComplete(serverAllocateArgs);
				}
				return;
			}

			// The nonce and realm of the request that failed are the starting point for a retry;
			// the error handling below may replace them.
			string nonce = null;
			STUNNonceAttribute nonceAttribute = e.Request.GetNonce();
			if (nonceAttribute != null)
			{
				nonce = nonceAttribute.Value;
			}

			string realm = null;
			STUNRealmAttribute realmAttribute = e.Request.GetRealm();
			if (realmAttribute != null)
			{
				realm = realmAttribute.Value;
			}

			bool staleNonce = (e.Exception is STUNStaleNonceException);
			bool tryAlternate = (e.Exception is STUNTryAlternateException);
			bool serverError = (e.Exception is STUNServerErrorException);
			// A 401 is answered with credentials once; a 401 to a request that already carried them
			// (a nonce) means the credentials are wrong, and the allocation fails.
			bool unauthorized = (e.Exception is STUNUnauthorizedException) && nonce == null;
			bool allocationMismatch = (e.Exception is STUNAllocationMismatchException);

			// A mismatch on a single-component stream regathers a new host candidate on the same
			// address, keeps the old local preference and starts it, which launches its own bind
			// and allocate. This args object then moves on to the next server. Two-component
			// streams fall through to the generic handling.
			if (allocationMismatch)
			{
				if (MultiplexRtpRtcp || Protocol == StreamProtocol.Sctp)
				{
					ICEUdpHostCandidate hostCandidate = serverAllocateArgs.HostCandidate;
					ICELocalAddress localAddress = new ICELocalAddress(hostCandidate.IPAddress, hostCandidate.Mask, hostCandidate.AdapterSpeed);
					ICEUdpHostCandidate[] newHostCandidates = GatherHostCandidates(localAddress);
					string message = String.Format("TURN allocate request to {0} from {1} for {2} stream failed: allocation mismatch detected.", serverAllocateArgs.ServerAddress.ToString(), serverAllocateArgs.HostCandidate.IPAddress, SdpMediaType);
					if (newHostCandidates.Length != 1)
					{
						Log.Debug(message);
					}
					else
					{
						Log.DebugFormat("{0} Trying again with a new host candidate...", new string[] { message });
						newHostCandidates[0].LocalPreference = hostCandidate.LocalPreference;
						StartHostCandidates(newHostCandidates);
					}
					if (!ServerAllocateNext(serverAllocateArgs))
					{
						RaiseServerAllocateFailure(serverAllocateArgs, new Exception(message));
						RaiseServerAllocateComplete(serverAllocateArgs);
					}
					return;
				}
			}

			// Retryable errors: a stale nonce or a first 401 take the server's new nonce and realm
			// and reset the attempt count, a try-alternate replaces the current server address in
			// the array and resets the count, and a server error only adds one attempt. Each retry
			// waits 20 ms on the calling thread.
			if (staleNonce || tryAlternate || serverError || unauthorized)
			{
				int attempt = e.Attempt;
				if (staleNonce)
				{
					STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
					if (staleNonceException.Nonce != null)
					{
						nonce = staleNonceException.Nonce.Value;
					}
					if (staleNonceException.Realm != null)
					{
						realm = staleNonceException.Realm.Value;
					}
					attempt = 0;
				}
				else if (tryAlternate)
				{
					STUNTryAlternateException tryAlternateException = (STUNTryAlternateException)e.Exception;
					serverAllocateArgs.ServerAddresses[serverAllocateArgs.Index] = new TransportAddress(tryAlternateException.AlternateServer.IPAddress, tryAlternateException.AlternateServer.Port);
					attempt = 0;
				}
				else if (unauthorized)
				{
					STUNUnauthorizedException unauthorizedException = (STUNUnauthorizedException)e.Exception;
					if (unauthorizedException.Nonce != null)
					{
						nonce = unauthorizedException.Nonce.Value;
					}
					if (unauthorizedException.Realm != null)
					{
						realm = unauthorizedException.Realm.Value;
					}
					attempt = 0;
				}
				else
				{
					attempt++;
				}
				ManagedThread.Sleep(20);
				ServerAllocate(serverAllocateArgs, attempt, nonce, realm);
			}
			else
			{
				string message = String.Format("TURN allocate request to {0} from {1} for {2} stream failed. {3}", serverAllocateArgs.ServerAddress.ToString(), serverAllocateArgs.HostCandidate.IPAddress, SdpMediaType, e.Exception.Message);
				Log.Debug(message);
				if (!ServerAllocateNext(serverAllocateArgs))
				{
					RaiseServerAllocateFailure(serverAllocateArgs, new Exception(message, e.Exception));
					RaiseServerAllocateComplete(serverAllocateArgs);
				}
			}
		}

		/// <summary>
		/// A response from an address other than the one targeted is treated like a failure and
		/// moves to the next server.
		/// </summary>
		private void ServerAllocateSuccess(ICESendRequestSuccessArgs e)
		{
			ICEServerAllocateArgs serverAllocateArgs = (ICEServerAllocateArgs)e.GetDynamicValue(ServerAllocateArgsKey);
			e.UnsetDynamicValue(ServerAllocateArgsKey);

			if (e.DiscardedPacketCount > 0)
			{
				Log.DebugFormat("{0} packets discarded while allocating for {1} stream.", new string[] { e.DiscardedPacketCount.ToString(), SdpMediaType });
			}

			if (!e.RemoteAddress.Equals(serverAllocateArgs.ServerAddress))
			{
				string message = String.Format("TURN allocate response source {0} does not match targeted endpoint {1} for {2} stream.", e.RemoteAddress.ToString(), serverAllocateArgs.ServerAddress.ToString(), SdpMediaType);
				Log.Debug(message);
				if (!ServerAllocateNext(serverAllocateArgs))
				{
					RaiseServerAllocateFailure(serverAllocateArgs, new Exception(message));
					RaiseServerAllocateComplete(serverAllocateArgs);
				}
				return;
			}

			STUNNonceAttribute nonceAttribute = e.Request.GetNonce();
			STUNRealmAttribute realmAttribute = e.Request.GetRealm();
			STUNLifetimeAttribute lifetimeAttribute = e.Response.GetLifetime();
			ICEUdpHostCandidate hostCandidate = serverAllocateArgs.HostCandidate;
			STUNXorMappedAddressAttribute xorMappedAddressAttribute = e.Response.GetXorMappedAddress();
			STUNXorRelayedAddressAttribute xorRelayedAddressAttribute = e.Response.GetXorRelayedAddress();
			// A relayed address of the any-address type is replaced with the server's IP, so the
			// relayed candidate has a reachable address.
			if (TransportAddress.IsAny(xorRelayedAddressAttribute.IPAddress))
			{
				xorRelayedAddressAttribute.IPAddress = serverAllocateArgs.ServerAddress.IPAddress;
			}

			ICEUdpServerReflexiveCandidate serverReflexiveCandidate = new ICEUdpServerReflexiveCandidate(xorMappedAddressAttribute.IPAddress, xorMappedAddressAttribute.Port, hostCandidate.ComponentId, hostCandidate.SdpMediaType, hostCandidate.MediaStreamIndex, hostCandidate, serverAllocateArgs.ServerAddress);
			// The relayed candidate keeps the server, lifetime, credentials, realm and nonce from
			// the request that succeeded, falling back to the configured realm and an empty nonce
			// when the request had none.
			ICEUdpRelayedCandidate relayedCandidate = new ICEUdpRelayedCandidate(xorRelayedAddressAttribute.IPAddress, xorRelayedAddressAttribute.Port, hostCandidate.ComponentId, hostCandidate.SdpMediaType, hostCandidate.MediaStreamIndex, hostCandidate, new TransportAddress(xorMappedAddressAttribute.IPAddress, xorMappedAddressAttribute.Port), serverAllocateArgs.ServerAddress, lifetimeAttribute.Lifetime, serverAllocateArgs.Username, (realmAttribute == null ? serverAllocateArgs.Realm : realmAttribute.Value), serverAllocateArgs.Password, (nonceAttribute == null ? string.Empty : nonceAttribute.Value));

			RaiseServerAllocateSuccess(serverAllocateArgs, serverReflexiveCandidate, relayedCandidate);
			RaiseServerAllocateComplete(serverAllocateArgs);
		}

		/// <summary>
		/// Binding mirrors allocation without credentials: only a nonce is carried, and the same
		/// five-attempt limit applies.
		/// </summary>
		private bool ServerBind(ICEServerBindArgs serverBindArgs)
		{
			if (Completed)
			{
				return false;
			}
			return ServerBind(serverBindArgs, 0, null);
		}

		private bool ServerBind(ICEServerBindArgs serverBindArgs, int attempt, string nonce)
		{
			// Servers of the other address family are skipped.
			if (LocalNetwork.GetAddressType(serverBindArgs.HostCandidate.IPAddress) != LocalNetwork.GetAddressType(serverBindArgs.ServerAddress.IPAddress))
			{
				return ServerBindNext(serverBindArgs);
			}

			STUNBindingRequest request = new STUNBindingRequest();
			if (!string.IsNullOrEmpty(nonce))
			{
				request.SetNonce(new STUNNonceAttribute(nonce));
			}

			ICESendRequestArgs sendRequestArgs = new ICESendRequestArgs(request, serverBindArgs.ServerAddress)
			{
				Attempt = attempt,
				MaxAttempts = 5,
				OnSuccess = new SingleAction<ICESendRequestSuccessArgs>(ServerBindSuccess),
				OnFailure = new SingleAction<ICESendRequestFailureArgs>(ServerBindFailure)
			};
			sendRequestArgs.SetDynamicValue(ServerBindArgsKey, serverBindArgs);
			serverBindArgs.HostCandidate.MessageBroker.SendRequest(sendRequestArgs);
			return true;
		}

		private bool ServerBindNext(ICEServerBindArgs serverBindArgs)
		{
			int nextIndex = serverBindArgs.Index + 1;
			if (nextIndex >= serverBindArgs.ServerAddresses.Length)
			{
				return false;
			}
			serverBindArgs.Index = nextIndex;
			ServerBind(serverBindArgs);
			return true;
		}

		/// <summary>
		/// Handles a failed binding like the allocate handler, but without the 401 and
		/// allocation-mismatch branches.
		/// </summary>
		private void ServerBindFailure(ICESendRequestFailureArgs e)
		{
			ICEServerBindArgs serverBindArgs = (ICEServerBindArgs)e.GetDynamicValue(ServerBindArgsKey);
			e.UnsetDynamicValue(ServerBindArgsKey);

			if (Completed)
			{
				return;
			}

			if (e.Attempt >= e.MaxAttempts)
			{
				string message = String.Format("STUN bind request to {0} from {1} for {2} stream failed after several attempts. {3}", serverBindArgs.ServerAddress.ToString(), serverBindArgs.HostCandidate.IPAddress, SdpMediaType, e.Exception.Message);
				Log.Debug(message);
				if (!ServerBindNext(serverBindArgs))
				{
					RaiseServerBindFailure(serverBindArgs, new Exception(message, e.Exception));
					RaiseServerBindComplete(serverBindArgs);
				}
				return;
			}

			string nonce = null;
			STUNNonceAttribute nonceAttribute = e.Request.GetNonce();
			if (nonceAttribute != null)
			{
				nonce = nonceAttribute.Value;
			}

			bool staleNonce = (e.Exception is STUNStaleNonceException);
			bool tryAlternate = (e.Exception is STUNTryAlternateException);
			bool serverError = (e.Exception is STUNServerErrorException);

			// A stale nonce takes the server's nonce and resets the attempt count, try-alternate
			// rewrites the current server address and resets it, and a server error adds one
			// attempt; each retry waits 20 ms.
			if (staleNonce || tryAlternate || serverError)
			{
				int attempt = e.Attempt;
				if (staleNonce)
				{
					STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
					nonce = staleNonceException.Nonce.Value;
					attempt = 0;
				}
				else if (tryAlternate)
				{
					STUNTryAlternateException tryAlternateException = (STUNTryAlternateException)e.Exception;
					serverBindArgs.ServerAddresses[serverBindArgs.Index] = new TransportAddress(tryAlternateException.AlternateServer.IPAddress, tryAlternateException.AlternateServer.Port);
					attempt = 0;
				}
				else
				{
					attempt++;
				}
				ManagedThread.Sleep(20);
				ServerBind(serverBindArgs, attempt, nonce);
			}
			else
			{
				string message = String.Format("STUN bind request to {0} from {1} for {2} stream failed: {3}", serverBindArgs.ServerAddress.ToString(), serverBindArgs.HostCandidate.IPAddress, SdpMediaType, e.Exception.Message);
				Log.Debug(message);
				if (!ServerBindNext(serverBindArgs))
				{
					RaiseServerBindFailure(serverBindArgs, new Exception(message, e.Exception));
					RaiseServerBindComplete(serverBindArgs);
				}
			}
		}

		private void ServerBindSuccess(ICESendRequestSuccessArgs e)
		{
			ICEServerBindArgs serverBindArgs = (ICEServerBindArgs)e.GetDynamicValue(ServerBindArgsKey);
			e.UnsetDynamicValue(ServerBindArgsKey);

			if (e.DiscardedPacketCount > 0)
			{
				Log.DebugFormat("{0} packets discarded while binding for {1} stream.", new string[] { e.DiscardedPacketCount.ToString(), SdpMediaType });
			}

			// Responses from an address other than the one targeted count as failures.
			if (!e.RemoteAddress.Equals(serverBindArgs.ServerAddress))
			{
				string message = String.Format("STUN bind response source {0} does not match targeted endpoint {1} for {2} stream.", e.RemoteAddress.ToString(), serverBindArgs.ServerAddress.ToString(), SdpMediaType);
				Log.Debug(message);
				if (!ServerBindNext(serverBindArgs))
				{
					RaiseServerBindFailure(serverBindArgs, new Exception(message));
					RaiseServerBindComplete(serverBindArgs);
				}
				return;
			}

			string ipAddress = null;
			int port = 0;
			ICEUdpHostCandidate hostCandidate = serverBindArgs.HostCandidate;
			STUNXorMappedAddressAttribute xorMappedAddressAttribute = e.Response.GetXorMappedAddress();
			// The XOR-mapped address is preferred, with the plain mapped address as fallback; if
			// the response has neither, the candidate is built with a null address and port 0.
			if (xorMappedAddressAttribute != null)
			{
				ipAddress = xorMappedAddressAttribute.IPAddress;
				port = xorMappedAddressAttribute.Port;
			}
			else
			{
				STUNMappedAddressAttribute mappedAddressAttribute = e.Response.GetMappedAddress();
				if (mappedAddressAttribute != null)
				{
					ipAddress = mappedAddressAttribute.IPAddress;
					port = mappedAddressAttribute.Port;
				}
			}

			ICEUdpServerReflexiveCandidate serverReflexiveCandidate = new ICEUdpServerReflexiveCandidate(ipAddress, port, hostCandidate.ComponentId, hostCandidate.SdpMediaType, hostCandidate.MediaStreamIndex, hostCandidate, serverBindArgs.ServerAddress);
			RaiseServerBindSuccess(serverBindArgs, serverReflexiveCandidate);
			RaiseServerBindComplete(serverBindArgs);
		}

		/// <summary>
		/// Called once the remote stream is known; picks the SRTP keys or confirms DTLS by
		/// comparing both sides.
		/// </summary>
		public void Initialize(ICEMediaStream remoteMediaStream)
		{
			InitializeEncryption(remoteMediaStream);
		}

		/// <summary>
		/// Neither side secure gives a shared Null encryptor. Both offering DTLS needs no work
		/// here, because the components were set up in InitializeEncryption(bool). Both secure
		/// otherwise takes the first SDES suite, in local order, that the remote side also lists. A
		/// mismatch throws with a message naming which side lacks security.
		/// </summary>
		private void InitializeEncryption(ICEMediaStream remoteMediaStream)
		{
			bool isSecure = (CryptoAttributes.Length > 0 || OfferDtls);
			bool isRemoteSecure = (remoteMediaStream.CryptoAttributes.Length > 0 || remoteMediaStream.OfferDtls);
			if (!isSecure && !isRemoteSecure)
			{
				//This should only occur when ICE is being used incorrectly by another client.
				//RFC3711 states that implementations must support the NULL transform.
				//http://tools.ietf.org/html/rfc3711#page-80
				Encryptor encryptor = new Encryptor(Protocol, EncryptionMode.Null, null, null, null, null);
				foreach (ICEComponent component in Components)
				{
					component.Encryptor = encryptor;
				}
			}
			else
			{
				if (isSecure && isRemoteSecure)
				{
					if (OfferDtls && remoteMediaStream.OfferDtls)
					{
						//No further work to do, these values will already have been set at the media stream level.
						return;
					}
					else
					{
						foreach (SDPCryptoAttribute cryptoAttribute in CryptoAttributes)
						{
							foreach (SDPCryptoAttribute remoteCryptoAttribute in remoteMediaStream.CryptoAttributes)
							{
								if (cryptoAttribute.CryptoSuite == remoteCryptoAttribute.CryptoSuite)
								{
									if (cryptoAttribute.CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA180 || cryptoAttribute.CryptoSuite == SDPCryptoSuite.AESCM128HMACSHA132 || cryptoAttribute.CryptoSuite == SDPCryptoSuite.NULLHMACSHA180 || cryptoAttribute.CryptoSuite == SDPCryptoSuite.NULLHMACSHA132)
									{
										// One encryptor, built from the local key and salt for
										// sending and the remote key and salt for receiving, is
										// shared by every component.
										Encryptor encryptor = new Encryptor(Protocol, SDPCryptoSuite.GetEncryptionMode(cryptoAttribute.CryptoSuite), cryptoAttribute.GetKey(), cryptoAttribute.GetSalt(), remoteCryptoAttribute.GetKey(), remoteCryptoAttribute.GetSalt());
										foreach (ICEComponent component in Components)
										{
											component.Encryptor = encryptor;
										}
										return;
									}
									else
									{
										Log.WarnFormat("A common encryption standard was detected but not recognized: {0}", new string[] { cryptoAttribute.CryptoSuite });
									}
								}
							}
						}
						// Reached when the suites share nothing usable, including a local DTLS
						// offer paired with a remote side that offers only SDES with no common
						// suite.
						throw new Exception("A common encryption standard could not be negotiated.");
					}
				}
				else if (isSecure && !isRemoteSecure)
				{
					throw new Exception("Remote stream is not secure.");
				}
				else if (!isSecure && isRemoteSecure)
				{
					if (remoteMediaStream.OfferDtls)
					{
						throw new Exception("Remote stream requires a secure connection using DTLS.");
					}
					else
					{
						List<string> remoteCryptoSuites = new List<string>();
						foreach (SDPCryptoAttribute remoteCryptoAttribute in remoteMediaStream.CryptoAttributes)
						{
							remoteCryptoSuites.Add(remoteCryptoAttribute.CryptoSuite);
						}
						throw new Exception(String.Format("Remote stream requires a secure connection using one of the following crypto suites: {0}", String.Join(", ", remoteCryptoSuites.ToArray())));
					}
				}
			}
		}

		/// <summary>
		/// SCTP data always goes through the single component of an SCTP stream.
		/// </summary>
		public void SendSCTP(SendSCTPArgs sendArgs)
		{
			SctpComponent.SendSCTP(sendArgs);
		}

		/// <summary>
		/// Returned by the send methods when the socket write returned -1, so callers can tell a
		/// closed socket from -1, the general failure value.
		/// </summary>
		public static int SocketClosed { get { return -2; } }

		/// <summary>
		/// A generic NACK names a packet id plus a 16-bit mask of the packets after it. Slot 0
		/// stands for the id itself and slots 1 to 16 for the mask bits. Each marked packet still
		/// in the buffer is resent or skipped by the window check and then marked handled.
		/// </summary>
		private void ProcessGenericNACK(RTCPGenericNackPacket genericNackPacket)
		{
			foreach (RTCPFbGenericNack genericNack in genericNackPacket.GenericNACKs)
			{
				int resendId = genericNack.PacketId;
				SequenceNumberPlus[0] = true;
				for (int i = 1; i <= 16; i++)
				{
					SequenceNumberPlus[i] = genericNack.GetLostPacketIdPlus(i);
				}

				for (int i = 0; i < SequenceNumberPlus.Length; i++)
				{
					if (SequenceNumberPlus[i])
					{
						// Sequence numbers wrap at 65536: id 65535 with mask bit 1 refers to
						// packet 0.
						bool resent = ResendPacket((resendId + i) % 65536);
						if (resent)
						{
							genericNack.SetLostPacketIdPlusHandled(i, true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Scratch array reused for each NACK entry; it is an instance field, so concurrent NACK
		/// processing on one stream would share it.
		/// </summary>
		private bool[] SequenceNumberPlus = new bool[17];
		private byte[][] _SentPackets;

		/// <summary>
		/// Stores the encrypted packet in the slot given by its sequence number, read from bytes 2
		/// and 3, where the RTP header, unencrypted under SRTP, keeps it. With 100 slots, sequence
		/// 12345 lands in slot 45 and replaces 12245.
		/// </summary>
		private void WriteSentPacket(byte[] packet)
		{
			int sequenceNumber = NetworkBuffer.FromData16(packet, 2);
			int position = (sequenceNumber % _SentPackets.Length);
			_SentPackets[position] = packet;
		}

		/// <summary>
		/// A stored packet is returned only if its own sequence number matches, which rejects a
		/// slot already overwritten by a later packet.
		/// </summary>
		private byte[] ReadSentPacket(int sequenceNumber)
		{
			int position = (sequenceNumber % _SentPackets.Length);
			byte[] packet = _SentPackets[position];
			if (packet != null)
			{
				int storedSequenceNumber = NetworkBuffer.FromData16(packet, 2);
				if (storedSequenceNumber == sequenceNumber)
				{
					return packet;
				}
			}
			//If the packet is no longer in our buffer, we cannot send it.
			return null;
		}

		private int HighestSentSequenceNumber = -1;
		/// <summary>
		/// A buffered packet is resent only when it lies from 99 behind to 2999 ahead of the
		/// highest sequence number sent, or when nothing has been sent yet. The result is true
		/// whenever the packet was still buffered, whether or not the window let it be resent.
		/// </summary>
		private bool ResendPacket(int sequenceNumber)
		{
			byte[] sentPacket = ReadSentPacket(sequenceNumber);
			if (sentPacket != null)
			{
				if (HighestSentSequenceNumber == -1)
				{
					RtpComponent.SendRaw(sentPacket);
				}
				else
				{
					int delta = RTPPacket.GetSequenceNumberDelta(sequenceNumber, HighestSentSequenceNumber);
					if (delta > -100 && delta < 3000)
					{
						RtpComponent.SendRaw(sentPacket);
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Starting point for sequence numbers assigned in DoSendRTP, a random value offset by 512.
		/// </summary>
		private int SendSequenceNumber = LockedRandomizer.Next(64512) + 512;

		/// <summary>
		/// The first packet is sent unconditionally and fixes the highest sequence number. Later
		/// packets are sent only inside the window from 99 behind to 2999 ahead and otherwise
		/// return -1 unsent. The highest value advances only for packets ahead of it, so resends
		/// and reordered packets leave it alone.
		/// </summary>
		public int SendRTP(RTPPacket packet)
		{
			int length = -1;
			if (HighestSentSequenceNumber == -1)
			{
				length = DoSendRTP(packet);
				if (length != -1)
				{
					//If we're first, we set the HighestSentSequenceNumber.
					HighestSentSequenceNumber = packet.SequenceNumber;
				}
			}
			else
			{
				int delta = RTPPacket.GetSequenceNumberDelta(packet.SequenceNumber, HighestSentSequenceNumber);
				if (delta > -100 && delta < 3000)
				{
					length = DoSendRTP(packet);
					if (length != -1 && delta > 0)
					{
						//Only increase our HighestSentSequenceNumber if the sequence number is higher.
						HighestSentSequenceNumber = packet.SequenceNumber;
					}
				}
			}
			return length;
		}
		/// <summary>
		/// Guards the RTP packet and octet counts that ValidateSrPacket reads for sender reports.
		/// </summary>
		private object SentCountsLock = new object();
		private long SentPacketCount;
		private long SentOctetCount;
		/// <summary>
		/// Taken from the first packet sent; ValidateSrPacket uses them to extrapolate the current
		/// RTP timestamp from elapsed wall-clock ticks.
		/// </summary>
		private long FirstSendRTPTimestamp = -1L;
		private long FirstSendTicks = -1L;
		private double SendRTPCyclesPerTick = -1;
		/// <summary>
		/// Needs the RTP component's encryptor; without one nothing is sent and -1 is returned. It
		/// fills missing sequence numbers and SSRC, encrypts, buffers for NACK resends, counts,
		/// sends, and may trigger a periodic RTCP report.
		/// </summary>
		private int DoSendRTP(RTPPacket packet)
		{
			ICEComponent component = RtpComponent;
			if (component != null)
			{
				Encryptor encryptor = component.Encryptor;
				if (encryptor != null)
				{
					//assign missing values
					if (packet.SequenceNumber < 0)
					{
						// Assigned numbers count up and wrap from 65535 to 0.
						packet.SequenceNumber = SendSequenceNumber;
						SendSequenceNumber++;
						if (SendSequenceNumber == 65536)
						{
							SendSequenceNumber = 0;
						}
					}

					if (packet.SynchronizationSource == 0)
					{
						packet.SynchronizationSource = SynchronizationSource;
					}

					//We set our first send values when we send our first packet.
					if (FirstSendRTPTimestamp == -1)
					{
						// The first packet's payload type must match a media format, since its
						// clock rate is read without a null check. At 90000 Hz the rate is 90000 /
						// 10000000 = 0.009 RTP cycles per 100 ns tick.
						ICEMediaFormat format = GetMediaFormatFromPayloadType(packet.PayloadType);

						FirstSendRTPTimestamp = packet.Timestamp;
						FirstSendTicks = DateTime.UtcNow.Ticks;

						SendRTPCyclesPerTick = format.ClockRate / 10000000.0;
					}

					int packetCount = 1;
					// The sender-report octet count uses the payload length before encryption,
					// while the byte counters below use the encrypted length.
					int octetCount = packet.Payload.Length;
					byte[] encryptedPacket = encryptor.EncryptRTP(packet);
					if (encryptedPacket == null)
					{
						return -1;
					}
					else
					{
						// The packet is buffered and counted before the socket write, so the
						// counters advance even if the send then fails.
						WriteSentPacket(encryptedPacket);
						
						long newBytesSentRTP = BytesSentRTP + encryptedPacket.Length;
						if (newBytesSentRTP >= 4294967296L)
						{
							newBytesSentRTP -= 4294967296L;
						}
						BytesSentRTP = newBytesSentRTP;

						long newPacketsSentRTP = PacketsSentRTP + 1;
						if (newPacketsSentRTP >= 4294967296L)
						{
							newPacketsSentRTP -= 4294967296L;
						}
						PacketsSentRTP = newPacketsSentRTP;

						int bytesSent = component.SendRaw(encryptedPacket);
						if (bytesSent == -1)
						{
							return SocketClosed;
						}

						//The actual payload being sent, which may be less than the RTP payload if the RTP payload contains padding.
						if (bytesSent > 0)
						{
							// The result leaves out the 12-byte RTP header and the SRTP tag: 10
							// bytes for the 80-bit suites and 4 bytes for the 32-bit ones. For
							// example 1200 bytes sent under Default gives 1178; the Null mode
							// removes only the header.
							bytesSent -= 12;
							switch (encryptor.EncryptionMode)
							{
								case EncryptionMode.Default:
								case EncryptionMode.NullStrong:
									bytesSent -= 10;
									break;
								case EncryptionMode.Aes128Weak:
								case EncryptionMode.NullWeak:
									bytesSent -= 4;
									break;
							}
						}

						lock (SentCountsLock)
						{
							long newSentPacketCount = SentPacketCount + packetCount;
							if (newSentPacketCount >= 4294967296L)
							{
								newSentPacketCount -= 4294967296L;
							}
							SentPacketCount = newSentPacketCount;
							long newSentOctetCount = SentOctetCount + octetCount;
							if (newSentOctetCount >= 4294967296L)
							{
								newSentOctetCount -= 4294967296L;
							}
							SentOctetCount = newSentOctetCount;
						}

						SendReportIfNeeded();
						return bytesSent;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Empty input returns -1 without sending. Otherwise the compound packet is made to start
		/// with a sender or receiver report followed by an SDES; for example [PLI] becomes [SR,
		/// PLI] and then [SR, SDES, PLI]. Every packet then has its SSRC and statistics fields
		/// filled before encryption.
		/// </summary>
		public int SendRTCP(RTCPPacket[] packets)
		{
			if (packets.Length > 0)
			{
				if (packets.Length < 1 || !(packets[0] is RTCPSrPacket) && !(packets[0] is RTCPRrPacket))
				{
					RTCPReportPacket report = GetReport();
					if (report != null)
					{
						List<RTCPPacket> packetsList = new List<RTCPPacket>();
						foreach (RTCPPacket packet in packets)
						{
							packetsList.Add(packet);
						}
						packetsList.Insert(0, report);
						packets = packetsList.ToArray();
					}
				}

				if (packets.Length < 2 || !(packets[1] is RTCPSdesPacket))
				{
					RTCPSdesPacket sdes = GetSdes();
					if (sdes != null)
					{
						List<RTCPPacket> packetsList = new List<RTCPPacket>();
						foreach (RTCPPacket packet in packets)
						{
							packetsList.Add(packet);
						}
						packetsList.Insert(1, sdes);
						packets = packetsList.ToArray();
					}
				}

				foreach (RTCPPacket packet in packets)
				{
					if (packet is RTCPSrPacket) { ValidateSrPacket((RTCPSrPacket)packet); }
					else if (packet is RTCPRrPacket) { ValidateRrPacket((RTCPRrPacket)packet); }
					else if (packet is RTCPSdesPacket) { ValidateSdesPacket((RTCPSdesPacket)packet); }
					else if (packet is RTCPFeedbackPacket) { ValidateFeedbackPacket((RTCPFeedbackPacket)packet); }
					else if (packet is RTCPByePacket) { ValidateByePacket((RTCPByePacket)packet); }
					else if (packet is RTCPAppPacket) { ValidateAppPacket((RTCPAppPacket)packet); }
				}

				ICEComponent component = RtcpComponent;
				if (component != null)
				{
					Encryptor encryptor = component.Encryptor;
					if (encryptor != null)
					{
						// The owner sees the final compound packet before it is encrypted and
						// sent.
						OnSendRTCPPackets(packets, this);
						byte[] encryptedPacket = encryptor.EncryptRTCP(packets);
						if (encryptedPacket == null)
						{
							return -1;
						}
						else
						{
							long newBytesSentRTCP = BytesSentRTCP + encryptedPacket.Length;
							if (newBytesSentRTCP >= 4294967296L)
							{
								newBytesSentRTCP -= 4294967296L;
							}
							BytesSentRTCP = newBytesSentRTCP;
							long newPacketsSentRTCP = PacketsSentRTCP + 1;
							if (newPacketsSentRTCP >= 4294967296L)
							{
								newPacketsSentRTCP -= 4294967296L;
							}
							PacketsSentRTCP = newPacketsSentRTCP;
							int bytesSent = component.SendRaw(encryptedPacket);
							if (bytesSent == -1)
							{
								return SocketClosed;
							}
							if (bytesSent > 0)
							{
								// Two packets under Default, for example, remove 2 × (8 + 4 + 10)
								// = 44 bytes from the count returned.
								for (int i = 0; i < packets.Length; i++)
								{
									//RTCPCompoundPacket isn't serialized, so it's not included in the packet size.
									//The length octets of each individual packet still account for the RTCPCompoundPacket's padding, which is included in the encrypted data.
									bytesSent -= 8;

									if (encryptor.EncryptionMode != EncryptionMode.Null)
									{
										//the fourth byte/32-bits should always be added
										bytesSent -= 4;

										//SRTCP also includes the 10 byte/80-bit auth tag on every RTCP message
										bytesSent -= 10;
									}
								}
							}
							return bytesSent;
						}
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Only fields left at zero are filled. The RTP timestamp is extrapolated from the first
		/// packet sent: 2 s later at 90 kHz adds 20000000 × 0.009 = 180000 to the first timestamp.
		/// Before any RTP is sent it stays 0.
		/// </summary>
		private void ValidateSrPacket(RTCPSrPacket packet)
		{
			DateTime now = DateTime.UtcNow;
			long packetCount;
			long octetCount;
			lock (SentCountsLock)
			{
				packetCount = SentPacketCount;
				octetCount = SentOctetCount;
			}

			packet.SynchronizationSource = SynchronizationSource;
			if (packet.NTPTimestamp == 0)
			{
				packet.NTPTimestamp = NetworkTimeProtocol.DateTimeToNTP(now);
			}
			if (packet.RTPTimestamp == 0)
			{
				packet.RTPTimestamp = (packetCount == 0 ? 0 : (long)((now.Ticks - FirstSendTicks) * SendRTPCyclesPerTick) + FirstSendRTPTimestamp);
			}
			if (packet.PacketCount == 0)
			{
				packet.PacketCount = packetCount;
			}
			if (packet.OctetCount == 0)
			{
				packet.OctetCount = octetCount;
			}
			//sender reports can have report blocks
			ValidateReportPacket(packet);
		}

		private void ValidateRrPacket(RTCPRrPacket packet)
		{
			packet.SynchronizationSource = SynchronizationSource;
			//receiver reports can have report blocks
			ValidateReportPacket(packet);
		}

		/// <summary>
		/// Report blocks are filled only after RTP has arrived; before that the block is cleared.
		/// Each fill consumes the interval since the previous report, because the expected and
		/// received counts are saved as the new baselines.
		/// </summary>
		private void ValidateReportPacket(RTCPReportPacket packet)
		{
			//only fill in report blocks if we've already received packets
			if (packet.ReportBlocks != null)
			{
				if (MaxReceivedPacketIndex == -1)
				{
					packet.ReportBlock = null;
				}
				else
				{
					foreach (RTCPReportBlock reportBlock in packet.ReportBlocks)
					{
						reportBlock.SynchronizationSource = RemoteSynchronizationSource;

						long lastSenderReportNTPTimestamp = 0L;
						long lastSenderReportTicks = 0L;
						lock (ReceiveRTCPLock)
						{
							lastSenderReportNTPTimestamp = LastSenderReportNTPTimestamp;
							lastSenderReportTicks = LastSenderReportTicks;
						}
						long maxReceivedPacketIndex;
						long minReceivedPacketIndex;
						long fullInterval;
						long totalPacketsReceived;
						long totalExpectedCount;
						long lastReceiveCount;
						long lastExpectedCount;
						long receiveJitterLong;
						lock (ReceiveRTPLock)
						{
							maxReceivedPacketIndex = MaxReceivedPacketIndex;
							minReceivedPacketIndex = MinReceivedPacketIndex;
							// Expected packets are those from the lowest to the highest extended
							// index seen, so loss counts the gaps in that span.
							fullInterval = maxReceivedPacketIndex - minReceivedPacketIndex + 1;
							totalPacketsReceived = ReceivedPacketCount;
							totalExpectedCount = fullInterval - LastExpectedPacketCount;
							LastExpectedPacketCount = fullInterval;
							lastReceiveCount = totalPacketsReceived - LastReceivedPacketCount;
							LastReceivedPacketCount = totalPacketsReceived;
							receiveJitterLong = (long)ReceiveJitter;
						}

						int cumulativeNumberOfPacketsLost = (int)(fullInterval - totalPacketsReceived);
						int lostInterval = (int)(totalExpectedCount - lastReceiveCount);
						short fractionLost = 0;
						if (totalExpectedCount != 0 && lostInterval > 0)
						{
							// The fraction lost is 8-bit fixed point. With 100 expected and 95
							// received since the last report, (5 << 8) / 100 = 12, about 4.7
							// percent; more packets than expected gives 0 instead of a negative
							// value.
							fractionLost = (short)((lostInterval << 8) / totalExpectedCount);
						}

						// The last sender report field takes 32 bits starting at byte 2 of the
						// 8-byte NTP timestamp, the middle four bytes.
						byte[] report150 = Binary.ToBytes64(lastSenderReportNTPTimestamp, false);
						long lastSenderReportTimestamp = Binary.FromBytes32(report150, 2, false);

						long delaySinceLastSenderReport = 0L;
						if (lastSenderReportTicks > 0L)
						{
							// Ticks are 100 ns, so multiplying by 0.0065536 (65536 / 10000000)
							// gives units of 1/65536 s: 0.5 s, that is 5000000 ticks, gives 32768.
							delaySinceLastSenderReport = (long)((DateTime.UtcNow.Ticks - lastSenderReportTicks) * 0.0065536);
						}

						// Only fields left at -1 are filled, so a caller can set its own values;
						// InboundPacketsLostRTP changes only when the loss is filled here.
						if (reportBlock.FractionLost == -1)
						{
							reportBlock.FractionLost = fractionLost;
						}
						if (reportBlock.CumulativeNumberOfPacketsLost == -1)
						{
							reportBlock.CumulativeNumberOfPacketsLost = cumulativeNumberOfPacketsLost;
							InboundPacketsLostRTP = cumulativeNumberOfPacketsLost;
						}
						if (reportBlock.ExtendedHighestSequenceNumberReceived == -1)
						{
							reportBlock.ExtendedHighestSequenceNumberReceived = maxReceivedPacketIndex;
						}
						if (reportBlock.InterarrivalJitter == -1)
						{
							reportBlock.InterarrivalJitter = receiveJitterLong;
						}
						if (reportBlock.LastSenderReportTimestamp == -1)
						{
							reportBlock.LastSenderReportTimestamp = lastSenderReportTimestamp;
						}
						if (reportBlock.DelaySinceLastSenderReport == -1)
						{
							reportBlock.DelaySinceLastSenderReport = delaySinceLastSenderReport;
						}
					}
				}
			}
		}

		private void ValidateAppPacket(RTCPAppPacket packet)
		{
			packet.SynchronizationSource = SynchronizationSource;
		}

		/// <summary>
		/// Every chunk is stamped with the own SSRC, and every CNAME item's text becomes Cname,
		/// whatever the caller put there.
		/// </summary>
		private void ValidateSdesPacket(RTCPSdesPacket packet)
		{
			if (packet.SourceDescriptionChunks != null)
			{
				foreach (RTCPSourceDescriptionChunk chunk in packet.SourceDescriptionChunks)
				{
					chunk.SynchronizationSource = SynchronizationSource;
					if (chunk.SourceDescriptionItems != null)
					{
						foreach (RTCPSourceDescriptionItem item in chunk.SourceDescriptionItems)
						{
							if (item.Type == SdesCnameType)
							{
								item.Text = Cname;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The sender is this stream and the media source is the remote SSRC, which stays -1 until
		/// the first RTP packet arrives.
		/// </summary>
		private void ValidateFeedbackPacket(RTCPFeedbackPacket packet)
		{
			packet.PacketSenderSynchronizationSource = SynchronizationSource;
			packet.MediaSourceSynchronizationSource = RemoteSynchronizationSource;
		}

		/// <summary>
		/// The goodbye always names only this stream's own SSRC.
		/// </summary>
		private void ValidateByePacket(RTCPByePacket packet)
		{
			packet.SynchronizationAndContributingSources = new long[] { SynchronizationSource };
		}

		/// <summary>
		/// CNAME item type in RTCP source descriptions.
		/// </summary>
		private byte SdesCnameType = 1;

		/// <summary>
		/// Receive statistics; -1 marks nothing received yet. RTP fields are guarded by
		/// ReceiveRTPLock, sender-report fields by ReceiveRTCPLock.
		/// </summary>
		private long RemoteSynchronizationSource = -1;
		private long MinReceivedPacketIndex = -1L;
		private long MaxReceivedPacketIndex = -1L;
		private long MinReceivedRTPTimestamp = -1L;
		private long MinReceivedTicks = -1L;
		private double ReceiveRTPCyclesPerTick = -1;

		private long ReceivedPacketCount;
		private long LastReceivedPacketCount;
		private long LastExpectedPacketCount;
		private long LastReceiveTransit;
		private double ReceiveJitter;

		private long LastSenderReportNTPTimestamp;
		private long LastSenderReportTicks;

		private object ReceiveRTPLock = new object();
		private object ReceiveRTCPLock = new object();

		/// <summary>
		/// NACK counts are logged at most once per 1000 ms, and only while debug logging is
		/// enabled.
		/// </summary>
		private int NackReportingInterval = 1000;
		private long LastNackReportTicks = -1L;
		private int NacksReceivedDuringInterval;

		private int TicksPerMillisecond = 10000;

		/// <summary>
		/// Sends a report followed by a goodbye as one compound; SendRTCP then adds the SDES
		/// between them. Failures are only logged, so closing goes on regardless.
		/// </summary>
		private void SendBye(string reason)
		{
			try
			{
				int sentBytes = SendRTCP(new RTCPPacket[] { GetReport(), new RTCPByePacket(new long[] { SynchronizationSource }) { ReasonForLeaving = reason } });
				if (sentBytes == SocketClosed)
				{
					Log.Debug("Could not send RTCP goodbye. Socket closed.");
				}
			}
			catch (Exception ex)
			{
				Log.Debug("Could not send RTCP goodbye.", ex);
			}
		}

		private object LastReportLock = new object();
		private long LastReportSent = -1L;
		/// <summary>
		/// One second, that is 10000000 ticks, between automatic reports.
		/// </summary>
		private int ReportIntervalInTicks = Convert.ToInt32(TimeSpan.TicksPerSecond / 1);

		/// <summary>
		/// The first call only starts the clock. Later calls send once more than a second has
		/// passed; the check is repeated under the lock so that of two threads passing the first
		/// check only one sends.
		/// </summary>
		private void SendReportIfNeeded()
		{
			if (LastReportSent == -1)
			{
				LastReportSent = DateTime.UtcNow.Ticks;
			}
			else
			{
				//throttle reports
				long currentTicks = DateTime.UtcNow.Ticks;
				if (currentTicks - LastReportSent > ReportIntervalInTicks)
				{
					bool sendReport = false;
					lock (LastReportLock)
					{
						//Double-check lock to make sure we don't send a report multiple times per interval.
						if (currentTicks - LastReportSent > ReportIntervalInTicks)
						{
							sendReport = true;
							LastReportSent = currentTicks;
						}
					}
					if (sendReport)
					{
						SendReport();
					}
				}
			}
		}

		private void SendReport()
		{
			try
			{
				if (!DisableAutomaticReports)
				{
					int sentBytes = SendRTCP(new RTCPPacket[] { GetReport() });
					if (sentBytes == SocketClosed)
					{
						Log.Debug("Could not send RTCP report. Socket closed.");
					}
				}
			}
			catch (Exception ex)
			{
				Log.Debug("Could not send RTCP report.", ex);
			}
		}

		/// <summary>
		/// A receive-only stream sends a receiver report and every other direction a sender report.
		/// A single empty report block is added only after RTP has been received, and
		/// ValidateReportPacket fills it in.
		/// </summary>
		private RTCPReportPacket GetReport()
		{
			RTCPReportPacket report = null;
			if (Direction == VALMEBEX.IceLink.Direction.ReceiveOnly)
			{
				Log.Debug("Generating RTCP receiver report.");
				report = new RTCPRrPacket();
			}
			else
			{
				Log.Debug("Generating RTCP sender report.");
				report = new RTCPSrPacket();
			}
			if (MaxReceivedPacketIndex > -1)
			{
				report.ReportBlocks = new RTCPReportBlock[] { new RTCPReportBlock() };
			}
			return report;
		}

		//get an sdes packet for every report we send
		private RTCPSdesPacket GetSdes()
		{
			// One chunk with one CNAME item; ValidateSdesPacket overwrites both values again when
			// the packet is sent.
			return new RTCPSdesPacket() { SourceDescriptionChunks = new RTCPSourceDescriptionChunk[] 
			{
				new RTCPSourceDescriptionChunk() 
				{
					SynchronizationSource = SynchronizationSource,
					SourceDescriptionItems = new RTCPSourceDescriptionItem[]
					{
						new RTCPSourceDescriptionItem()
						{
							Type = SdesCnameType,
							Text = Cname
						}
					}
				}
			}};
		}

		/// <summary>
		/// Called by any component that goes dead, so one dead component reports the whole stream
		/// dead.
		/// </summary>
		internal void ProcessDeadComponent()
		{
			OnDeadStream(this);
		}

		internal void ProcessRelayFailure()
		{
			OnRelayFailure(this);
		}

		/// <summary>
		/// Answers ICE connectivity checks. The username must be the local username, a colon and
		/// the peer username, for example "abcd:efgh", and integrity must verify with the
		/// short-term key from the local password. A request failing either check is dropped
		/// without a response; a valid one is answered and then passed to the owner.
		/// </summary>
		private void ProcessSTUNRequest(STUNMessage request, ICECandidate localCandidate, TransportAddress remoteAddress, bool relayed)
		{
			//validate username
			STUNUsernameAttribute usernameAttribute = request.GetUsername();
			if (usernameAttribute == null)
			{
				if (Log.IsDebugEnabled)
				{
					Log.DebugFormat("Ignoring request from {0}. Username required.", new string[] { remoteAddress.ToString() });
				}
				return;
			}
			else
			{
				string expectedUsername = String.Format("{0}:{1}", Username, PeerUsername);
				if (usernameAttribute.Value != expectedUsername)
				{
					if (Log.IsDebugEnabled)
					{
						Log.DebugFormat("Ignoring request from {0}. Username '{1}' does not match expected value '{2}'.", new string[] { remoteAddress.ToString(), usernameAttribute.Value, expectedUsername });
					}
					return;
				}
			}

			//validate message integrity
			STUNMessageIntegrityAttribute messageIntegrityAttribute = request.GetMessageIntegrity();
			if (messageIntegrityAttribute == null || !messageIntegrityAttribute.IsValid(STUN.CreateShortTermKey(Password)))
			{
				if (Log.IsDebugEnabled)
				{
					Log.DebugFormat("Ignoring request from {0}. Message integrity check failed.", new string[] { remoteAddress.ToString() });
				}
				return;
			}

			//send success response
			STUNBindingResponse response = new STUNBindingResponse(request.TransactionId, true);
			// The success response tells the peer the address its request came from; a request
			// received on a relayed candidate is answered through that candidate's TURN server.
			response.SetXorMappedAddress(new STUNXorMappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, request.TransactionId));
			response.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateShortTermKey(Password)));
			response.SetFingerprint(new STUNFingerprintAttribute());
			TransportAddress turnRelay = null;
			if (localCandidate is ICEUdpRelayedCandidate)
			{
				turnRelay = ((ICEUdpRelayedCandidate)localCandidate).ServerAddress;
			}
			((ICEUdpCandidate)localCandidate).MessageBroker.SendResponse(new ICESendResponseArgs(response, remoteAddress) { TurnRelay = turnRelay });

			OnSTUNRequest(request, localCandidate, remoteAddress, relayed);
		}

		private void ProcessSCTPMessage(SCTPMessage message, int channelIndex)
		{
			OnSCTPMessage(message, channelIndex, this);
		}

		//http://tools.ietf.org/html/rfc3550
		public void ProcessRTPPacket(RTPPacket packet, ICECandidate localCandidate, TransportAddress remoteAddress)
		{
			//figure out our receive index/interval
			long receivedPacketIndex = GetReceivedPacketIndex(packet.SequenceNumber);

			//get clock rate
			ICEMediaFormat mediaFormat = GetMediaFormatFromPayloadType(packet.PayloadType);

			// The extended index is computed before this check, so packets with an unknown payload
			// type still move sequence tracking forward, but they update no statistics and are not
			// passed to the owner.
			if (mediaFormat != null)
			{
				lock (ReceiveRTPLock)
				{
					long recvTicks = DateTime.UtcNow.Ticks;

					// The first packet fixes the remote SSRC and the baselines for timestamps,
					// arrival time, index range and receive clock rate.
					if (RemoteSynchronizationSource == -1)
					{
						//http://tools.ietf.org/html/rfc3550#page-44
						RemoteSynchronizationSource = packet.SynchronizationSource;
						MinReceivedRTPTimestamp = packet.Timestamp;
						MinReceivedTicks = recvTicks;
						MinReceivedPacketIndex = receivedPacketIndex;
						MaxReceivedPacketIndex = receivedPacketIndex;
						ReceiveRTPCyclesPerTick = mediaFormat.ClockRate / 10000000.0;
					}

					MinReceivedRTPTimestamp = MathAssistant.Min(packet.Timestamp, MinReceivedRTPTimestamp);
					MinReceivedTicks = MathAssistant.Min(recvTicks, MinReceivedTicks);
					MinReceivedPacketIndex = MathAssistant.Min(receivedPacketIndex, MinReceivedPacketIndex);
					MaxReceivedPacketIndex = MathAssistant.Max(receivedPacketIndex, MaxReceivedPacketIndex);
					ReceivedPacketCount++;

					// Arrival time is converted to RTP clock units so it can be compared with the
					// packet timestamp; jitter is the running mean of the change in transit time
					// with gain 1/16. A change of 160 with jitter at 0 gives 10.
					long receiveRTPClock = (long)((recvTicks - MinReceivedTicks) * ReceiveRTPCyclesPerTick) + MinReceivedRTPTimestamp;

					long receiveTransit = receiveRTPClock - packet.Timestamp;
					long receiveDiff = receiveTransit - LastReceiveTransit;
					LastReceiveTransit = receiveTransit;

					if (receiveDiff < 0)
					{
						receiveDiff = -receiveDiff;
					}
					ReceiveJitter += (receiveDiff - ReceiveJitter) / 16.0;
				}

				// The owner callback runs outside the lock, after statistics are updated.
				OnRTPPacket(packet, localCandidate, remoteAddress, mediaFormat, this);

				SendReportIfNeeded();
			}
		}

		/// <summary>
		/// Sender reports record their NTP timestamp and local arrival time for the next outgoing
		/// report block, and any report block updates round-trip time and outbound loss. Generic
		/// NACKs trigger resends, other types are only logged, and the whole array is then passed
		/// to the owner.
		/// </summary>
		private void ProcessRTCPPackets(RTCPPacket[] packets, ICECandidate localCandidate, TransportAddress remoteAddress)
		{
			foreach (RTCPPacket packet in packets)
			{
				if (packet is RTCPByePacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP goodbye for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPSrPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP sender report for {0} stream.", new string[] { SdpMediaType }); }

					RTCPSrPacket senderReport = (RTCPSrPacket)packet;
					lock (ReceiveRTCPLock)
					{
						LastSenderReportNTPTimestamp = senderReport.NTPTimestamp;
						LastSenderReportTicks = DateTime.UtcNow.Ticks;
						RTCPReportBlock reportBlock = senderReport.ReportBlock;
						if (reportBlock != null)
						{
							ProcessRTCPReportBlock(reportBlock);
						}
					}
				}
				else if (packet is RTCPRrPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP receiver report for {0} stream.", new string[] { SdpMediaType }); }

					RTCPRrPacket receiverReport = (RTCPRrPacket)packet;
					lock (ReceiveRTCPLock)
					{
						RTCPReportBlock reportBlock = receiverReport.ReportBlock;
						if (reportBlock != null)
						{
							ProcessRTCPReportBlock(reportBlock);
						}
					}
				}
				else if (packet is RTCPAppPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP application-specific message for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPSdesPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP source description for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPAfbPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP application feedback for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPPliPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP picture loss indication for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPSliPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP slice loss indication for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPRpsiPacket)
				{
					if (Log.IsDebugEnabled) { Log.DebugFormat("Received RTCP reference picture selection indication for {0} stream.", new string[] { SdpMediaType }); }
				}
				else if (packet is RTCPGenericNackPacket)
				{
					ProcessGenericNACK((RTCPGenericNackPacket)packet);

					// The NACK counter advances only while debug logging is on, since it feeds
					// only the log line below.
					if (Log.IsDebugEnabled)
					{
						NacksReceivedDuringInterval++;
						if (LastNackReportTicks == -1L)
						{
							LastNackReportTicks = DateTime.UtcNow.Ticks;
						}

						long nowTicks = DateTime.UtcNow.Ticks;
						long intervalInMilliseconds = (nowTicks - LastNackReportTicks) / TicksPerMillisecond;
						if (intervalInMilliseconds > NackReportingInterval)
						{
							Log.DebugFormat("Received {0} generic NACKs in the last {1}ms.", new string[] { NacksReceivedDuringInterval.ToString(), intervalInMilliseconds.ToString() });
							NacksReceivedDuringInterval = 0;
							LastNackReportTicks = nowTicks;
						}
					}
				}
			}

			OnRTCPPackets(packets, localCandidate, remoteAddress, this);
		}

		/// <summary>
		/// Round-trip time is now minus the echoed sender-report time minus the peer's delay, all
		/// in milliseconds. Now goes through the compact NTP form and back, so it is truncated the
		/// same way as the echoed value. A delay of 32768 is 32768 × 1000 / 65536 = 500 ms.
		/// </summary>
		private void ProcessRTCPReportBlock(RTCPReportBlock reportBlock)
		{
			if (reportBlock.LastSenderReportTimestamp > 0)
			{
				long lastSenderReportMilliseconds = NetworkTimeProtocol.CompactNTPToDateTime(reportBlock.LastSenderReportTimestamp).Ticks / TicksPerMillisecond;
				long delaySinceLastSenderReportMilliseconds = reportBlock.DelaySinceLastSenderReport * 1000 / 65536;
				long nowMilliseconds = NetworkTimeProtocol.CompactNTPToDateTime(NetworkTimeProtocol.DateTimeToCompactNTP(DateTime.UtcNow)).Ticks / TicksPerMillisecond;
				double roundTripTime = (nowMilliseconds - lastSenderReportMilliseconds - delaySinceLastSenderReportMilliseconds) / 1000.0;
				if (RoundTripTime == 0)
				{
					RoundTripTime = roundTripTime;
				}
				else
				{
					// New samples are blended in with weight 0.25: from 0.1 s, a sample of 0.2 s
					// gives 0.125 s.
					RoundTripTime = RoundTripTimeAlpha * RoundTripTime + (1.0 - RoundTripTimeAlpha) * roundTripTime;
				}
			}
			OutboundPacketsLostRTP = reportBlock.CumulativeNumberOfPacketsLost;
		}

		/// <summary>
		/// Linear search over a copy of the format list; null when no format has that payload type.
		/// </summary>
		private ICEMediaFormat GetMediaFormatFromPayloadType(byte payloadType)
		{
			foreach (ICEMediaFormat mediaFormat in MediaFormats)
			{
				if (mediaFormat.RtpPayloadType == payloadType)
				{
					return mediaFormat;
				}
			}
			return null;
		}

		private long ReceivedHighestSequenceNumber = -1;
		private long ReceivedROC = 0;
		/// <summary>
		/// Extends the 16-bit sequence number with a rollover count into a packet index. From a
		/// highest value of 65530 with count 0, sequence 3 counts as a wrap, so the count becomes 1
		/// and the index 65539. Sequence numbers more than 32768 ahead of a low highest value count
		/// as late packets from the previous cycle and change no state.
		/// </summary>
		private long GetReceivedPacketIndex(int sequenceNumber)
		{
			if (ReceivedHighestSequenceNumber == -1)
			{
				//http://tools.ietf.org/html/rfc3550#page-45
				ReceivedHighestSequenceNumber = sequenceNumber;
				return sequenceNumber;
			}
			else
			{
				//http://tools.ietf.org/html/rfc3550#appendix-A.1
				long roc;
				if (ReceivedHighestSequenceNumber < 32768)
				{
					if (sequenceNumber - ReceivedHighestSequenceNumber > 32768)
					{
						roc = (ReceivedROC - 1) % 4294967296L;
					}
					else
					{
						roc = ReceivedROC;
						ReceivedHighestSequenceNumber = MathAssistant.Max(ReceivedHighestSequenceNumber, (long)sequenceNumber);
					}
				}
				else
				{
					if (ReceivedHighestSequenceNumber - 32768 > sequenceNumber)
					{
						roc = (ReceivedROC + 1) % 4294967296L;
						ReceivedHighestSequenceNumber = sequenceNumber;
						ReceivedROC = roc;
					}
					else
					{
						roc = ReceivedROC;
						ReceivedHighestSequenceNumber = MathAssistant.Max(ReceivedHighestSequenceNumber, (long)sequenceNumber);
					}
				}
				// The index is 65536 times the rollover count plus the sequence number; 65536 × 1
				// + 3 = 65539 in the example above.
				return 65536L * roc + sequenceNumber;
			}
		}

		private int CloseRemaining = -1;
		private object CloseLock = new Object();
		/// <summary>
		/// RTP streams first send a goodbye, then every component is closed. Each component reports
		/// back through CloseComplete, and the caller's callback runs only after the last one.
		/// </summary>
		public void Close(string reason, bool peerClosed, CallbackState callbackState)
		{
			if (Protocol == StreamProtocol.Rtp)
			{
				SendBye(reason);
			}

			CloseRemaining = Components.Length;
			foreach (ICEComponent component in Components)
			{
				component.Close(reason, peerClosed, new CallbackState(CloseComplete, callbackState));
			}
		}

		/// <summary>
		/// The count drops under the lock, but the callback runs outside it once the count has
		/// reached zero.
		/// </summary>
		private void CloseComplete(object state)
		{
			lock (CloseLock)
			{
				CloseRemaining--;
				if (CloseRemaining > 0)
				{
					return;
				}
			}

			if (state != null)
			{
				((CallbackState)state).Execute();
			}
		}

		/// <summary>
		/// The Raise methods for candidates and peer close call the owner's delegates directly; the
		/// server bind and allocate ones skip callbacks left null.
		/// </summary>
		private void RaiseLocalCandidate(ICECandidate candidate)
		{
			OnLocalCandidate(candidate);
		}

		private void RaisePeerClose(string reason)
		{
			OnPeerClose(reason);
		}

		/// <summary>
		/// Builds the result from the request's server, host candidate, credentials and dynamic
		/// properties, and names this stream as its source.
		/// </summary>
		private void RaiseServerAllocateFailure(ICEServerAllocateArgs serverAllocateArgs, Exception ex)
		{
			if (serverAllocateArgs.OnFailure != null)
			{
				serverAllocateArgs.OnFailure(new ICEServerAllocateFailureArgs()
				{
					ServerAddress = serverAllocateArgs.ServerAddress,
					HostCandidate = serverAllocateArgs.HostCandidate,
					Username = serverAllocateArgs.Username,
					Realm = serverAllocateArgs.Realm,
					Password = serverAllocateArgs.Password,
					DynamicProperties = serverAllocateArgs.DynamicProperties,
					MediaStream = this,
					Exception = ex
				});
			}
		}

		private void RaiseServerAllocateSuccess(ICEServerAllocateArgs serverAllocateArgs, ICEUdpServerReflexiveCandidate serverReflexiveCandidate, ICEUdpRelayedCandidate relayedCandidate)
		{
			if (serverAllocateArgs.OnSuccess != null)
			{
				serverAllocateArgs.OnSuccess(new ICEServerAllocateSuccessArgs()
				{
					ServerAddress = serverAllocateArgs.ServerAddress,
					HostCandidate = serverAllocateArgs.HostCandidate,
					Username = serverAllocateArgs.Username,
					Realm = serverAllocateArgs.Realm,
					Password = serverAllocateArgs.Password,
					DynamicProperties = serverAllocateArgs.DynamicProperties,
					MediaStream = this,
					ServerReflexiveCandidate = serverReflexiveCandidate,
					RelayedCandidate = relayedCandidate
				});
			}
		}

		private void RaiseServerAllocateComplete(ICEServerAllocateArgs serverAllocateArgs)
		{
			if (serverAllocateArgs.OnComplete != null)
			{
				serverAllocateArgs.OnComplete(new ICEServerAllocateCompleteArgs()
				{
					ServerAddress = serverAllocateArgs.ServerAddress,
					HostCandidate = serverAllocateArgs.HostCandidate,
					Username = serverAllocateArgs.Username,
					Realm = serverAllocateArgs.Realm,
					Password = serverAllocateArgs.Password,
					DynamicProperties = serverAllocateArgs.DynamicProperties,
					MediaStream = this
				});
			}
		}

		private void RaiseServerBindFailure(ICEServerBindArgs serverBindArgs, Exception ex)
		{
			if (serverBindArgs.OnFailure != null)
			{
				serverBindArgs.OnFailure(new ICEServerBindFailureArgs()
				{
					ServerAddress = serverBindArgs.ServerAddress,
					HostCandidate = serverBindArgs.HostCandidate,
					DynamicProperties = serverBindArgs.DynamicProperties,
					MediaStream = this,
					Exception = ex
				});
			}
		}

		private void RaiseServerBindSuccess(ICEServerBindArgs serverBindArgs, ICEUdpServerReflexiveCandidate serverReflexiveCandidate)
		{
			if (serverBindArgs.OnSuccess != null)
			{
				serverBindArgs.OnSuccess(new ICEServerBindSuccessArgs()
				{
					ServerAddress = serverBindArgs.ServerAddress,
					HostCandidate = serverBindArgs.HostCandidate,
					DynamicProperties = serverBindArgs.DynamicProperties,
					MediaStream = this,
					ServerReflexiveCandidate = serverReflexiveCandidate
				});
			}
		}

		private void RaiseServerBindComplete(ICEServerBindArgs serverBindArgs)
		{
			if (serverBindArgs.OnComplete != null)
			{
				serverBindArgs.OnComplete(new ICEServerBindCompleteArgs()
				{
					ServerAddress = serverBindArgs.ServerAddress,
					HostCandidate = serverBindArgs.HostCandidate,
					DynamicProperties = serverBindArgs.DynamicProperties,
					MediaStream = this
				});
			}
		}

		private static double RoundTripTimeAlpha = 0.75; //25% of our estimate comes from the latest measurement

		/// <summary>
		/// Sends a keep-alive on a component's active pair only when its local candidate has its
		/// keep-alive thread disabled; components without an active pair are skipped.
		/// </summary>
		public void KeepAlive()
		{
			foreach (ICEComponent component in Components)
			{
				ICECandidatePair candidatePair = component.ActiveCandidatePair;
				if (candidatePair != null)
				{
					ICECandidate localCandidate = candidatePair.LocalCandidate;
					if (localCandidate != null && localCandidate.DisableKeepAliveThread)
					{
						candidatePair.KeepAlive();
					}
				}
			}
		}
	}
}
