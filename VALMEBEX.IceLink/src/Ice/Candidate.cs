namespace VALMEBEX.IceLink.Ice {
	/// <summary>
	/// Represents a candidate.
	/// </summary>
	internal class Candidate {

		#region Fields

		private static readonly byte HostTypePreference = 126;
		private static readonly byte PeerReflexivePreference = 110;
		private static readonly byte ServerReflexivePreference = 100;
		private static readonly byte UdpRelayPreference = 50;
		private static readonly byte TcpRelayPreference = 0;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the unique ID.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// The foundation.
		/// </summary>
		public string Foundation {
			get;
			private set;
		}

		/// <summary>
		/// The value used for an unset priority or port.
		/// </summary>
		public static int Unset {
			get { return -1; }
		}

		private long _Priority;

		/// <summary>
		/// The priority.
		/// </summary>
		public long Priority {
			get { return _Priority; }
			internal set {
				// The event fires only on an actual change, so assigning the same priority again
				// is silent.
				if (_Priority != value) {
					_Priority = value;
					// Copying the delegate first avoids a race where the last handler unsubscribes
					// between the null check and the call.
					Action1<long> onPriorityChange = OnPriorityChange;
					if (onPriorityChange != null) {
						onPriorityChange(value);
					}
				}
			}
		}

		/// <summary>
		/// Event raised when the priority changes.
		/// </summary>
		internal event Action1<long> OnPriorityChange;

		internal long AdapterSpeed {
			get;
			set;
		}

		/// <summary>
		/// Calculates the priority.
		/// </summary>
		/// <param name="type">The candidate type.</param>
		/// <param name="localPreference">The local preference value, which should be defined for the combination of this address and the network interface.</param>
		/// <param name="component">The candidate component ID (e.g. RTP.)</param>
		/// <param name="protocol">The protocol type.</param>
		/// <returns>The ICE priority.</returns>
		public static long CalculatePriority(CandidateType type, int localPreference, Component component, ProtocolType protocol) {
			byte typePreference = 0;
			int componentPreference = 0;

			switch (type) {
			case CandidateType.Host:
					typePreference = HostTypePreference;
				break;
			case CandidateType.PeerReflexive:
					typePreference = PeerReflexivePreference;
				break;
			case CandidateType.ServerReflexive:
					typePreference = ServerReflexivePreference;
				break;
			case CandidateType.Relayed:
				// Unknown protocol is ranked as UDP, so a relay of unspecified transport outranks
				// a TCP relay.
				if (protocol == ProtocolType.Udp || protocol == ProtocolType.Unknown) {
					typePreference = UdpRelayPreference;
				} else {
					typePreference = TcpRelayPreference;
				}
				break;
			}

			switch (component) {
			case Component.Rtp:
				componentPreference = 1;
				break;
			case Component.Rtcp:
				componentPreference = 2;
				break;
			}

			// Only Rtp and Rtcp map to a preference; any other component leaves it at 0 and is
			// rejected here.
			if (componentPreference < 1 || componentPreference > 256) {
				throw new System.Exception("ComponentId must be an integer from 1 to 256 inclusive.");
			}

			// ICE priority formula: type preference in the top byte, local preference in the
			// middle 16 bits, and 256 minus the component preference in the low byte. Example:
			// host (126), local preference 65535, RTP (1) gives 126*16777216 + 65535*256 + 255 =
			// 2130706431.
			long priority = (16777216 * typePreference) + (256 * localPreference) + (256 - componentPreference);
			// A negative result, possible only when localPreference is negative, is reported as
			// Unset instead of a bogus priority.
			if (priority >= 0) {
				return priority;
			} else {
				return Candidate.Unset;
			}
		}

		public static int CalculateLocalPreference(CandidateType type, long priority, Component component, ProtocolType protocol) {
			byte typePreference = 0;
			int componentPreference = 0;

			switch (type) {
			case CandidateType.Host:
					typePreference = HostTypePreference;
				break;
			case CandidateType.PeerReflexive:
					typePreference = PeerReflexivePreference;
				break;
			case CandidateType.ServerReflexive:
					typePreference = ServerReflexivePreference;
				break;
			case CandidateType.Relayed:
				if (protocol == ProtocolType.Udp || protocol == ProtocolType.Unknown) {
					typePreference = UdpRelayPreference;
				} else {
					typePreference = TcpRelayPreference;
				}
				break;
			}

			switch (component) {
			case Component.Rtp:
				componentPreference = 1;
				break;
			case Component.Rtcp:
				componentPreference = 2;
				break;
			}

			if (componentPreference < 1 || componentPreference > 256) {
				throw new System.Exception("ComponentId must be an integer from 1 to 256 inclusive.");
			}
			// Inverse of CalculatePriority: strips the type and component parts and divides by
			// 256. Example: 2130706431 for host/RTP gives (2130706431 - 2113929216 - 255)/256 =
			// 65535. The type, component and protocol must match those used to build the priority,
			// or the result is meaningless.
			int localPreference = (int)((priority - (16777216 * typePreference) - (256 - componentPreference))/256);
			// A priority built with a different type preference can go negative here; it is
			// clamped to 0 rather than returned as Unset.
			if (localPreference >= 0) {
				return localPreference;
			}
			return 0;
		}

		internal static string GenerateLocalCandidateFoundation(CandidateType type, string mappedIPAddress, TransportAddress serverAddress, ProtocolType protocol) {
			// A placeholder keeps the key format stable when there is no server address, as for
			// host candidates.
			string strServerAddress = "-";
			if(serverAddress != null &&  serverAddress.IPAddress != null) {
				strServerAddress = serverAddress.IPAddress;
			}
			// Candidates sharing type, base address, server address and transport must get the
			// same foundation, so only these four values feed the hash. Any protocol other than
			// Udp is keyed as "Tcp".
			string hashString = string.Format("{0}|{1}|{2}|{3}", type.ToString(), mappedIPAddress, strServerAddress, (protocol == ProtocolType.Udp) ? "Udp" : "Tcp");
			byte[] bytes = HashContextBase.Compute(HashType.Sha1, hashString);
			// Keeps the first 32 hex characters (16 bytes) of the SHA-1 digest.
			string hash = bytes.ToHexString().Substring(0, 32);
			return hash;
		}

		/// <summary>
		/// The frontend lock object.
		/// </summary>
		protected object Lock {
			get { return _Lock; }
		}

		private readonly object _Lock;

		private LocalCandidateState _State;

		/// <summary>
		/// The current state. This property can only be set from 
		/// within the addon object.
		/// </summary>
		public LocalCandidateState State {
			get { return _State; }
			protected internal set {
				// The lock may be shared with the owning frontend object, so state changes
				// serialise with its other operations.
				lock (_Lock) {
					if (value != _State) {
						_State = value;
						Action2<LocalCandidateState, Error> onStateChange = OnStateChange;
						if (onStateChange != null) {
							// Handlers receive the Error current at the time of the change;
							// callers must set Error before State, as NotifyOfSocketError does.
							onStateChange(_State, Error);
						}
					}
				}
			}
		}

		internal void NotifyOfSocketError(Error error) {
			// Error is assigned before State so the Failed notification carries this error.
			lock (_Lock) {
				Error = error;
				State = LocalCandidateState.Failed;
				// Relayed candidates are cast to LocalRelayedCandidate; any relayed instance
				// reaching here must be of that subclass.
				if (Type == CandidateType.Relayed) {
					((LocalRelayedCandidate)this).ProcessDSMFailure();
				}
			}
		}

		internal void Stop() {
			lock (_Lock) {
				State = LocalCandidateState.Closed;
			}
		}

		/// <summary>
		/// The last error provided to the state change event.
		/// </summary>
		public Error Error {
			get;
			protected set;
		}

		/// <summary>
		/// Event raised when the state changes.
		/// </summary>
		internal event Action2<LocalCandidateState, Error> OnStateChange;

		/// <summary>
		/// Gets or sets the internal method used to dispatch outgoing STUN message.
		/// </summary>
		internal virtual Action1<SendMessageArgs> DispatchStunMessage {
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the internal method used to dispatch outgoing application data packets.
		/// </summary>
		internal virtual Function3<DataBuffer, Candidate, TransportAddress, Error> DispatchApplicationData {
			get;
			set;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Add's a retransmits attribute to the message before dispatching. 
		/// This attribute is also incremented on each future transmit.
		/// This is used for diagnostics and algorithm knowledge.
		/// </summary>
		public void SendStunAndInsertAttemptMessage(ScheduledItem item) {
			VALMEBEX.IceLink.Stun.Message stunMessage = ((SendMessageArgs)item.State).Message;
			int invocationCount = item.InvocationCount;
			// The scheduler invocation count becomes the transmit counter, so each retransmission
			// carries its attempt number.
			stunMessage.SetTransactionTransmitCounter(new VALMEBEX.IceLink.Stun.TransactionTransmitCounterAttribute(invocationCount));

			SendStunMessage(item);
		}

		/// <summary>
		/// Typically called by the scheduler, checks the dispatch policy and dispatches a single STUN message.
		/// </summary>
		public void SendStunMessage(ScheduledItem item) {
			SendMessageArgs args = (SendMessageArgs)item.State;
			lock (_Lock) {
				// Besides Ready, a relayed candidate whose relay is Closing may still send, so it
				// can finish tearing down its allocation on the server.
				if (State == LocalCandidateState.Ready || (Type == CandidateType.Relayed && ((LocalRelayedCandidate)this).RelayState == LocalRelayedCandidateState.Closing)) {
					SendStunMessage(args);
				}
			}
		}

		/// <summary>
		/// Call to send application data data to a remote candidate.
		/// </summary>
		public Error Send(DataBuffer data, Candidate remoteCandidate) {
			// Not Ready, or no send handler, both return null, just as a successful dispatch that
			// returns no error does; callers cannot tell these apart from the result.
			if (State == LocalCandidateState.Ready) {
				// Relayed candidates pass their TURN server so data is routed through the relay;
				// others pass null.
				TransportAddress relayAddress = (Type == CandidateType.Relayed ? ((LocalRelayedCandidate)this).TurnServer : null);
				if (DispatchApplicationData != null) {
					return DispatchApplicationData(data, remoteCandidate, relayAddress);
				} else {
					Log.Error(string.Format("Candidate {0} does not have send method assigned. Cannot send message.", this.ToString()));
				}
			} else {
				return null;
			}
			return null;
		}

		internal void SendStunMessage(SendMessageArgs args) {
			// Stamped before dispatch so timing measurements include any delay in the handler.
			args.DispatchTimestamp = Scheduler.GetCurrentTime();

			if (DispatchStunMessage != null) {
				// Handler exceptions are logged and swallowed so a failing send never stops the
				// scheduler loop that called this.
				try {
					DispatchStunMessage(args);
				} catch (System.Exception ex) {
					Log.Error(string.Format("IceLink candidate: Could not send stun message. {0}", ex.Message));
				}
			}
		}

		internal string Username { get; set; }

		internal string Password { get; set; }

		private string _IPAddress;

		/// <summary>
		/// The protocol type.
		/// </summary>
		public ProtocolType Protocol {
			get;
			private set;
		}

		/// <summary>
		/// The relay protocol type, this is the protocol this
		/// this candidate will use to retrieve data from the peer. 
		/// Only applicable for IceProtocolType.Tcp.
		/// </summary>
		public ProtocolType RelayProtocol {
			get;
			internal set;
		}

		/// <summary>
		/// The socket address.
		/// </summary>
		public TransportAddress TransportAddress {
			// A new TransportAddress is built on every read.
			get { return new TransportAddress(IPAddress, Port); }
		}

		/// <summary>
		/// The IP address.
		/// </summary>
		public string IPAddress {
			get { return _IPAddress; }
			// Every address passes through the IPv6 normaliser, so comparisons in Equals see the
			// same form.
			private set { _IPAddress = SanitiseIpv6Address(value); }
		}

		/// <summary>
		/// The port.
		/// </summary>
		public int Port {
			get;
			private set;
		}

		/// <summary>
		/// The candidate type.
		/// </summary>
		public CandidateType Type {
			get;
			private set;
		}

		/// <summary>
		/// The related IP address.
		/// </summary>
		public string RelatedIPAddress {
			get;
			private set;
		}

		/// <summary>
		/// The related port.
		/// </summary>
		public int RelatedPort {
			get;
			private set;
		}

		/// <summary>
		/// Creates a localized candidate with no related address.
		/// </summary>
		/// <param name="lockObject">The frontend object used for synchronization.</param>
		/// <param name="foundation">The foundation.</param>
		/// <param name="protocol">The protocol type.</param>
		/// <param name="address">The IP address.</param>
		/// <param name="port">The port.</param>
		/// <param name="type">The candidate type.</param>
		public Candidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type)
			: this(lockObject, foundation, protocol, address, port, type, null, Unset) {

		}

		/// <summary>
		/// Creates a localized candidate.
		/// </summary>
		/// <param name="lockObject">The frontend object used for synchronization.</param>
		/// <param name="foundation">The foundation.</param>
		/// <param name="protocol">The protocol type.</param>
		/// <param name="address">The IP address.</param>
		/// <param name="port">The port.</param>
		/// <param name="type">The candidate type.</param>
		/// <param name="relatedIPAddress">The related IP address.</param>
		/// <param name="relatedPort">The related port.</param>
		public Candidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type, string relatedIPAddress, int relatedPort) {
			Id = Utility.GenerateId();
			RelayProtocol = ProtocolType.Unknown;
			// With no shared lock a private one is used, so the candidate still synchronises with
			// itself.
			if (lockObject == null) {
				_Lock = new object();
			} else { 
				_Lock = lockObject;
			}
			Foundation = foundation;
			Protocol = protocol;
			IPAddress = address;
			Port = port;
			Type = type;
			RelatedIPAddress = relatedIPAddress;
			RelatedPort = relatedPort;

			// Set last: a new candidate starts Ready, and no handlers are attached yet, so no
			// event fires here.
			State = LocalCandidateState.Ready;
		}

		internal void UpdateProperties(Candidate remoteCandidate) {
			Foundation = remoteCandidate.Foundation;
			Protocol = remoteCandidate.Protocol;
			Type = remoteCandidate.Type;
			// Goes through the Priority setter, so OnPriorityChange handlers are notified.
			Priority = remoteCandidate.Priority;
		}

		private static string SanitiseIpv6Address(string ipv6Address) {
			if (LocalNetwork.GetAddressType(ipv6Address) == AddressType.IPv6) {
				// An IPv6 string that already splits into eight colon groups but contains "::"
				// would otherwise have an empty group, so the empty group is filled with 0.
				if (ipv6Address.Split(':').Length == 8) {
					ipv6Address = ipv6Address.Replace("::", ":0:");
				}
			} 
			return ipv6Address;
		}

		/// <summary>
		/// Returns the transport address as a string.
		/// </summary>
		public override string ToString() {
			return GenerateIpPortString(IPAddress, Port);
		}

		internal static string GenerateIpPortString(string ip, int port) {
			if (ip == null) {
				// Placeholder so logging a candidate with no address never throws.
				return "??:??";
			}
			if (LocalNetwork.GetAddressType(ip) == AddressType.IPv6) {
				// IPv6 addresses are bracketed so the port separator is unambiguous, for example
				// "[fe80:0:0:0:0:0:0:1]:5000".
				ip = "[" + Candidate.SanitiseIpv6Address(ip) + "]";
			}
			return ip + ":" + port.ToString();
		}

		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		/// <returns>
		/// true if the specified object  is equal to the current object; otherwise, false.
		/// </returns>
		/// <param name="obj">The object to compare with the current object. 
		/// </param><filterpriority>2</filterpriority>
		public override bool Equals(object obj) {
			if (obj == null) {
				return false;
			}

			try {
				Candidate candidate = obj as Candidate;
				// Identity is address and port only; foundation, type and protocol are ignored.
				// Any non-candidate object makes the cast yield null, and the resulting exception
				// is caught to return false.
				if (IPAddress == candidate.IPAddress && Port == candidate.Port) {
					return true;
				} else {
					return false;
				}
			} catch (System.Exception) {
				return false;
			}
		}

		/// <summary>
		/// Serves as a hash function for a particular type. 
		/// </summary>
		/// <returns>
		/// A hash code for the current <see cref="T:System.Object"/>.
		/// </returns>
		/// <filterpriority>2</filterpriority>
		public override int GetHashCode() {
			return ((IPAddress == null) ? 0 : IPAddress.GetHashCode()) ^ Port;
		}

		/// <summary>
		/// Generates a candidate attribute.
		/// </summary>
		public VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute GenerateAttribute(int componentId) {
			string type = VALMEBEX.IceLink.Sdp.Ice.CandidateType.Host;
			if (Type == CandidateType.PeerReflexive) {
				type = VALMEBEX.IceLink.Sdp.Ice.CandidateType.PeerReflexive;
			} else if (Type == CandidateType.Relayed) {
				type = VALMEBEX.IceLink.Sdp.Ice.CandidateType.Relayed;
			} else if (Type == CandidateType.ServerReflexive) {
				type = VALMEBEX.IceLink.Sdp.Ice.CandidateType.ServerReflexive;
			}

			// Anything other than Tcp, including Unknown, is signalled as UDP.
			string protocol = (Protocol == ProtocolType.Tcp) ? VALMEBEX.IceLink.Sdp.Ice.TransportProtocol.Tcp : VALMEBEX.IceLink.Sdp.Ice.TransportProtocol.Udp;

			VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute attr = new VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute(Foundation, Priority, IPAddress, Port, type, RelatedIPAddress, RelatedPort, protocol, componentId);

			return attr;
		}

		/// <summary>
		/// Creates a remote candidate from a <see cref="VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute"/>.
		/// </summary>
		/// <param name="lockObject">The frontend object used for synchronization.</param>
		/// <param name="candidateAttribute">The attribute.</param>
		public static Candidate FromSdpCandidateAttribute(object lockObject, VALMEBEX.IceLink.Sdp.Ice.CandidateAttribute candidateAttribute) {
			long priority = -1;
			CandidateType type = CandidateType.Host;

			if (candidateAttribute.CandidateType == VALMEBEX.IceLink.Sdp.Ice.CandidateType.PeerReflexive) {
				type = CandidateType.PeerReflexive;
			} else if (candidateAttribute.CandidateType == VALMEBEX.IceLink.Sdp.Ice.CandidateType.ServerReflexive) {
				type = CandidateType.ServerReflexive;
			} else if (candidateAttribute.CandidateType == VALMEBEX.IceLink.Sdp.Ice.CandidateType.Relayed) {
				type = CandidateType.Relayed;
			} else if (candidateAttribute.CandidateType == VALMEBEX.IceLink.Sdp.Ice.CandidateType.Host) {
				type = CandidateType.Host;
			} else {
				throw new System.Exception("Only host, server reflexive, peer reflexive, and relayed candidates are supported by ICE.");
			}

			// -1 is accepted as the Unset marker; zero and other negatives are rejected.
			if (candidateAttribute.Priority > 0 || candidateAttribute.Priority == -1) {
				priority = candidateAttribute.Priority;
			} else {
				throw new System.Exception("Invalid priority signaled for remote candidate.");
			}

			// Any protocol string other than UDP, compared case-insensitively, is treated as TCP.
			ProtocolType protocol = (candidateAttribute.Protocol.ToLower().Equals(VALMEBEX.IceLink.Sdp.Ice.TransportProtocol.Udp.ToLower())) ?
				ProtocolType.Udp : ProtocolType.Tcp;


			// Priority is set after construction, so a remote candidate keeps the signalled value
			// instead of a computed one.
			return new Candidate(lockObject, candidateAttribute.Foundation, protocol, candidateAttribute.ConnectionAddress, candidateAttribute.Port, type, candidateAttribute.RelatedAddress, candidateAttribute.RelatedPort) {
				Priority = priority
			};
		}

		/// <summary>
		/// Converts to a publicly visible candidate.
		/// </summary>
		public VALMEBEX.IceLink.Candidate ToCandidate(int componentId, int streamIndex) {
			return new VALMEBEX.IceLink.Candidate {
				SdpCandidateAttribute = GenerateAttribute(componentId),
				SdpMediaIndex = streamIndex,
				RelayProtocol = RelayProtocol,
				Protocol = Protocol
			};
		}

		/// <summary>
		/// Gets candidate stats.
		/// </summary>
		public CandidateStats GetStats() {
			CandidateStats stats = new CandidateStats();
			stats.Id = Id;
			// The timestamp marks when this snapshot was taken, in UTC.
			stats.Timestamp = System.DateTime.UtcNow;
			stats.IPAddress = IPAddress;
			stats.Port = Port;
			stats.RelatedIPAddress = RelatedIPAddress;
			stats.RelatedPort = RelatedPort;
			stats.Priority = Priority;
			stats.Protocol = Protocol;
			stats.RelayProtocol = RelayProtocol;
			stats.Type = Type;
			return stats;
		}

		#endregion

	}
}
