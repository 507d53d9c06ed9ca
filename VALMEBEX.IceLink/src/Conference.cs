using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime;
namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A conference.
	/// </summary>
	public class Conference : BaseConference
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// This constructor will configure IceLink to use only the local host for candidates.<br/>
		/// 
		/// This is not suitable for peer-to-peer cases because candidates from multiple local network 
		/// interfaces cannot be exchanged. To perform peer-to-peer, use a constructor that accepts 
		/// one or more STUN/TURN servers.
		/// </summary>
		/// <param name="stream">The stream.</param>
		public Conference(Stream stream) : this (new string[0], new Stream[] { stream })
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// This constructor will configure IceLink to use only the local host for candidates.<br/>
		/// 
		/// This is not suitable for peer-to-peer cases because candidates from multiple local network 
		/// interfaces cannot be exchanged. To perform peer-to-peer, use a constructor that accepts 
		/// one or more STUN/TURN servers.
		/// </summary>
		/// <param name="streams">The streams.</param>
		public Conference(Stream[] streams) : this (new string[0], streams)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// </summary>
		/// <param name="serverAddress">The STUN/TURN server address to use e.g., stun.example.com.</param>
		/// <param name="stream">The stream.</param>
		public Conference(string serverAddress, Stream stream) : this (new string[] { serverAddress }, new Stream[] { stream })
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// </summary>
		/// <param name="serverAddress">The STUN/TURN server address to use e.g., stun.example.com.</param>
		/// <param name="streams">The streams.</param>
		public Conference(string serverAddress, Stream[] streams) : this (new string[] { serverAddress }, streams)
		{
		}
		
		/// <summary> 
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// </summary>
		/// <param name="serverAddress">The IP address of the STUN/TURN server to use e.g., stun.example.com.</param>
		/// <param name="serverPort">The port of the STUN/TURN server to use e.g., 3478.</param>
		/// <param name="stream">The stream.</param>
		public Conference(string serverAddress, int serverPort, Stream stream) : this (new string[] { string.Format("{0}:{1}", serverAddress, serverPort.ToString()) }, new Stream[] { stream })
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// </summary>
		/// <param name="serverAddress">The IP address of the STUN/TURN server to use e.g., stun.example.com.</param>
		/// <param name="serverPort">The port of the STUN/TURN server to use e.g., 3478.</param>
		/// <param name="streams">The streams.</param>
		public Conference(string serverAddress, int serverPort, Stream[] streams) : this (new string[] { string.Format("{0}:{1}", serverAddress, serverPort.ToString()) }, streams)
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// </summary>
		/// <param name="serverAddresses">The list of STUN/TURN servers to use (in [server_address] or [server_address]:[port] format).</param>
		/// <param name="stream">The stream.</param>
		/// <example>
        /// <code>
		/// var stunServers = new List&lt;String&gt;() { "stun.l.google.com:19302", "stun1.l.google.com:19302", "stun2.l.google.com:19302", "stun3.l.google.com:19302" };
        /// var conference = new Conference(stunServers.ToArray(), stream);
	    /// </code>
	    /// </example>
		public Conference(string[] serverAddresses, Stream stream) : this (serverAddresses, new Stream[] { stream })
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="VALMEBEX.IceLink.Conference"/> class.
		/// </summary>
		/// <param name="serverAddresses">The list of STUN/TURN servers to use (in [server_address] or [server_address]:[port] format).</param>
		/// <param name="streams">The streams.</param>
		/// <example>
        /// <code>
		/// var stunServers = new List&lt;String&gt;() { "stun.l.google.com:19302", "stun1.l.google.com:19302", "stun2.l.google.com:19302", "stun3.l.google.com:19302" };
        /// var conference = new Conference(stunServers.ToArray(), streams);
	    /// </code>
	    /// </example>
		public Conference(string[] serverAddresses, Stream[] streams) : this()
		{
			ServerAddresses = serverAddresses;
			Streams = streams;
		}
		
		/// <summary>
		/// Sets a default Timeout of 30 * 1000 = 30000 ms. The delegates are created once and kept
		/// in fields so attach and detach always use the same instances.
		/// </summary>
		Conference()
		{
			//config variables
			this.Timeout = 30 * 1000;
			
			//events
			OnLinkRemoteOfferAnswerEvent = new SingleAction<LinkOfferAnswerArgs>(ProcessOnLinkRemoteOfferAnswer);
			OnLinkCandidateEvent = new SingleAction<LinkCandidateArgs>(ProcessOnLinkCandidate);
			OnLinkRemoteCandidateEvent = new SingleAction<LinkCandidateArgs>(ProcessOnLinkRemoteCandidate);
			OnLinkLocalAddressesEvent = new SingleAction<LinkLocalAddressesArgs>(ProcessOnLinkLocalAddresses);
			OnLinkInitEvent = new SingleAction<LinkInitArgs>(ProcessOnLinkInit);
			OnLinkUpEvent = new SingleAction<LinkUpArgs>(ProcessOnLinkUp);
			OnLinkDownEvent = new SingleAction<LinkDownArgs>(ProcessOnLinkDown);
			OnLinkReceiveRTPEvent = new SingleAction<LinkReceiveRTPArgs>(ProcessOnLinkReceiveRTP);
			OnLinkReceiveRTCPEvent = new SingleAction<LinkReceiveRTCPArgs>(ProcessOnLinkReceiveRTCP);
			OnLinkReceiveSCTPEvent = new SingleAction<LinkReceiveSCTPArgs>(ProcessOnLinkReceiveSCTP);
			OnLinkSendRTPEvent = new SingleAction<LinkSendRTPArgs>(ProcessOnLinkSendRTP);
			OnLinkSendRTCPEvent = new SingleAction<LinkSendRTCPArgs>(ProcessOnLinkSendRTCP);
			ReceivedOfferAnswerEvent = new SingleAction<ReceiveOfferAnswerArgs>(ProcessReceivedOfferAnswer);
			ReceivedCandidateEvent = new SingleAction<ReceiveCandidateArgs>(ProcessReceivedCandidate);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the maximum number of links this conference should create. Specify 0 
		/// for an unlimited number of links. If this number is exceeded when a new Offer is 
		/// received, new link creation will be declined.
		/// </summary>
		/// <value>The maximum number of links.</value>
		public int MaxLinks
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the timeout that links should use. Specify -1 to give links an infinite 
		/// amount of time to connect.
		/// </summary>
		/// <value>The timeout.</value>
		public int Timeout
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether to randomly select a STUN/TURN 
		/// server to use from a list of servers on Link creation. 
		/// Disabling this flag is useful for testing trickle ICE restart on the 
		/// browser where servers are used in order.
		/// </summary>
		/// <value>
	    /// <c>true</c> to randomly select a STUN/TURN server to use from a list; 
		/// otherwise, <c>false</c>.
	    /// </value>
		public bool RandomizeServers
		{
			get;
			set;
		}

		SignalProvider _SignalProvider;
		/// <summary>
		/// Gets or sets the signal provider.
		/// </summary>
		/// <value>The signal provider.</value>
		public SignalProvider SignalProvider
		{
			get
			{
				return _SignalProvider;
			}
			// Unsubscribes from the old provider before replacing it, so the old provider no
			// longer reaches this conference. Assigning null only detaches.
			set
			{
				DetachSignalEvents();
				_SignalProvider = value;
				AttachSignalEvents();
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// Occurs when an unhandled exception is raised by a link.
		/// </summary>
		public event SingleAction<UnhandledExceptionArgs> OnUnhandledException;
		
		/// <summary>
		/// Occurs when a link is being initialized. Use this event in 
		/// combination with Link.AddStream() to dynamically add streams 
		/// per link.
		/// </summary>
		public event SingleAction<LinkInitArgs> OnLinkInit;
		
		/// <summary>
		/// Occurs when a link is connected.
		/// </summary>
		public event SingleAction<LinkUpArgs> OnLinkUp;
		
		/// <summary>
		/// Occurs when a link creates its local OfferAnswer.
		/// </summary>
		public event SingleAction<LinkOfferAnswerArgs> OnLinkOfferAnswer;
		
		/// <summary>
		/// Occurs when a link receives its remote OfferAnswer.
		/// </summary>
		public event SingleAction<LinkOfferAnswerArgs> OnLinkRemoteOfferAnswer;
		
		/// <summary>
		/// Occurs when a link creates a local Candidate.
		/// </summary>
		public event SingleAction<LinkCandidateArgs> OnLinkCandidate;

		/// <summary>
		/// Occurs when a link receives a remote Candidate.
		/// </summary>
		public event SingleAction<LinkCandidateArgs> OnLinkRemoteCandidate;

		/// <summary>
		/// Occurs when a link goes down.
		/// </summary>
		public event SingleAction<LinkDownArgs> OnLinkDown;

		/// <summary>
		/// Occurs when a LinkAudioStream, LinkVideoStream, LinkDataStreamVP8 or 
		/// an LinkDataStreamSCTP receives RTP packets.
		/// </summary>
		public event SingleAction<LinkReceiveRTPArgs> OnLinkReceiveRTP;

		/// <summary>
		/// Occurs when an LinkDataStreamSCTP receives SCTP packets.
		/// </summary>
		public event SingleAction<LinkReceiveSCTPArgs> OnLinkReceiveSCTP;

		/// <summary>
		/// Occurs when a LinkAudioStream, LinkVideoStream, LinkDataStreamVP8 or 
		/// LinkDataStreamSCTP receives RTCP packets. Note that this event may 
		/// never be raised for WebRTC data streams (RtpDataChannels), since 
		/// there is no support for sending or receiving RTCP packets on data 
		/// channels.
		/// </summary>
		public event SingleAction<LinkReceiveRTCPArgs> OnLinkReceiveRTCP;

		/// <summary>
		/// Occurs when a LinkAudioStream or LinkVideoStream sends RTP packets.
		/// </summary>
		public event SingleAction<LinkSendRTPArgs> OnLinkSendRTP;

		/// <summary>
		/// Occurs when a LinkAudioStream, LinkVideoStream, LinkDataStreamVP8 or 
		/// LinkDataStreamSCTP sends RTCP packets. Note that this event may 
		/// never be raised for WebRTC data streams (RtpDataChannels), since 
		/// there is no support for sending or receiving RTCP packets on data 
		/// channels.
		/// </summary>
		public event SingleAction<LinkSendRTCPArgs> OnLinkSendRTCP;

		/// <summary>
		/// Occurs when a link discovers its local addresses.
		/// </summary>
		public event SingleAction<LinkLocalAddressesArgs> OnLinkLocalAddresses;

		#endregion

		#region Private Fields

		/// <summary>
		/// One link per peer ID, guarded by LinksLock. Only initialized links are stored here.
		/// </summary>
		Dictionary<string, Link> Links = new Dictionary<string, Link>();
		object LinksLock = new object();

		/// <summary>
		/// Candidates received before a link exists for their peer, kept until OnLinkInitialize
		/// replays them.
		/// </summary>
		Dictionary<string, List<Candidate>> EarlyCandidates = new Dictionary<string, List<Candidate>>();
		object EarlyCandidatesLock = new object();

		/// <summary>
		/// Keys for values stored on a link between CacheLink and OnLinkInitialize.
		/// </summary>
		static string PeerIdKey = "fm.icelink.conference.peerId";
		static string PeerStateKey = "fm.icelink.conference.peerState";
		static string CallbackKey = "fm.icelink.conference.callback";
		static string StateKey = "fm.icelink.conference.state";

		/// <summary>
		/// A registered timer means the setup for that peer is still pending. The entry is removed
		/// when the link comes up or is dropped.
		/// </summary>
		Dictionary<string, TimeoutTimer> TimeoutTimers = new Dictionary<string, TimeoutTimer>();
		object TimeoutTimersLock = new object();

		/// <summary>
		/// Compared as plain text prefixes of the lowercased address.
		/// </summary>
		string[] PrivatePrefixes = new string[] { ///RFC 1918, RFC 4193
			"127.", "10.", "172.16", "172.17", "172.18", "172.19", "172.20", "172.21",
			"172.22", "172.23", "172.24", "172.25", "172.26", "172.27", "172.28", "172.29",
			"172.30", "172.31",  "192.168.", "::1", "fc", "fd"
		};
		#endregion

		#region Private Event Stubs

		SingleAction<LinkOfferAnswerArgs> OnLinkRemoteOfferAnswerEvent;
		SingleAction<LinkCandidateArgs> OnLinkCandidateEvent;
		SingleAction<LinkCandidateArgs> OnLinkRemoteCandidateEvent;
		SingleAction<LinkLocalAddressesArgs> OnLinkLocalAddressesEvent;
		SingleAction<LinkInitArgs> OnLinkInitEvent;
		SingleAction<LinkUpArgs> OnLinkUpEvent;
		SingleAction<LinkDownArgs> OnLinkDownEvent;
		SingleAction<LinkReceiveSCTPArgs> OnLinkReceiveSCTPEvent;
		SingleAction<LinkReceiveRTPArgs> OnLinkReceiveRTPEvent;
		SingleAction<LinkReceiveRTCPArgs> OnLinkReceiveRTCPEvent;
		SingleAction<LinkSendRTPArgs> OnLinkSendRTPEvent;
		SingleAction<LinkSendRTCPArgs> OnLinkSendRTCPEvent;
		SingleAction<ReceiveOfferAnswerArgs> ReceivedOfferAnswerEvent;
		SingleAction<ReceiveCandidateArgs> ReceivedCandidateEvent;
		
		#endregion

		#region Signal Provider

		void DetachSignalEvents()
		{
			var signalProvider = _SignalProvider;
			if (signalProvider != null)
			{
				signalProvider.ReceivedOfferAnswer -= ReceivedOfferAnswerEvent;
				signalProvider.ReceivedCandidate -= ReceivedCandidateEvent;
			}
		}

		/// <summary>
		/// Removes before adding, so assigning the same provider again does not deliver each
		/// message twice.
		/// </summary>
		void AttachSignalEvents()
		{
			var signalProvider = _SignalProvider;
			if (signalProvider != null)
			{
				signalProvider.ReceivedOfferAnswer -= ReceivedOfferAnswerEvent;
				signalProvider.ReceivedCandidate -= ReceivedCandidateEvent;
				
				signalProvider.ReceivedOfferAnswer += ReceivedOfferAnswerEvent;
				signalProvider.ReceivedCandidate += ReceivedCandidateEvent;
			}
		}

		/// <summary>
		/// Routed through the public methods so signalled messages get the same null checks and
		/// early-candidate caching.
		/// </summary>
		void ProcessReceivedOfferAnswer(ReceiveOfferAnswerArgs e)
		{
			ReceiveOfferAnswer(e.OfferAnswer, e.PeerId, e.PeerState);
		}
		
		void ProcessReceivedCandidate(ReceiveCandidateArgs e)
		{
			ReceiveCandidate(e.Candidate, e.PeerId);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Creates a link with the specified peer ID, and returns true if the provided peer ID is valid. If the 
		/// peer ID is not valid, returns false. Whether or not the peer ID is valid is both application- and 
		/// conference-specific. Creating a Link fails when a link for that peer ID already exists or the maximum 
		/// number of links has been reached. If there was an existing link, it will be unlinked.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		public bool Link(string peerId)
		{
			return Link(peerId, null);
		}
		
		/// <summary>
		/// Creates a link with the specified peer ID, and returns true if the provided peer ID is valid. If the 
		/// peer ID is not valid, returns false. Whether or not the peer ID is valid is both application- and 
		/// conference-specific. Creating a Link fails when a link for that peer ID already exists or the maximum 
		/// number of links has been reached. If there was an existing link, it will be unlinked.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		/// <param name="peerState">An object representing peer state. May contain 
		/// information about WebRTC restrictions including audio-only or video-only.</param>
		public bool Link(string peerId, object peerState)
		{
			return Link(peerId, peerState, true);
		}
		
		/// <summary>
		/// Creates a link with the specified peer ID, and returns true if the provided peer ID is valid. If the 
		/// peer ID is not valid, returns false. Whether or not the peer ID is valid is both application- and 
		/// conference-specific. Creating a Link fails when a link for that peer ID already exists or the maximum 
		/// number of links has been reached. If there was an existing link, it may be unlinked.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		/// <param name="peerState">An object representing peer state. May contain 
		/// information about WebRTC restrictions including audio-only or video-only.</param>
		/// <param name="unlinkExisting">If true and there is an existing link, the link will be 
		/// unlinked.</param>
		public bool Link(string peerId, object peerState, bool unlinkExisting)
		{
			// LinksLock is held across the existence check, the unlink and CacheLink. The lock is
			// re-entrant, so the nested GetLink calls inside Unlink do not block. True is returned
			// once the request is made, and when MaxLinks is reached no offer is sent.
			lock (LinksLock)
			{
				if (Links.ContainsKey(peerId))
				{
					if (unlinkExisting)
					{
						Unlink(peerId, "New link requested.");
					}
					else
					{
						return false;
					}
				}
				CacheLink(peerId, peerState, LinkCacheLinkCallback, null);
			}
			return true;
		}
		
		/// <summary>
		/// The link is null when MaxLinks was reached; nothing is sent then.
		/// </summary>
		void LinkCacheLinkCallback(Link link, object state)
		{
			if (link != null)
			{
				CreateAndSendOffer(link);
			}
		}
		
		/// <summary>
		/// Unlinks the specified peer ID, and returns true if the provided peer ID is valid. If the 
		/// peer ID is not valid, returns false. Whether or not the peer ID is valid is both application- and 
		/// conference-specific. Removing the Link fails when there is no link for that peer ID.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		public bool Unlink(string peerId)
		{
			return Unlink(peerId, null);
		}
		
		
		/// <summary>
		/// Unlinks the specified peer ID, and returns true if the provided peer ID is valid. If the 
		/// peer ID is not valid, returns false. Whether or not the peer ID is valid is both application- and 
		/// conference-specific. Removing the Link fails when there is no link for that peer ID.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		/// <param name="reason">The reason.</param>
		public bool Unlink(string peerId, string reason)
		{
			// With a reason, the exception message carries it, for example "Unlink invoked.
			// (Busy)". All flags are false, so the link is raised down and closed.
			var exceptionMessage = "Unlink invoked.";
			if (string.IsNullOrEmpty(reason))
			{
				reason = "Unlink invoked.";
			}
			else
			{
				exceptionMessage += " (" + reason + ")";
			}
			return DropLink(peerId, new Exception(exceptionMessage), reason, false, false, false, false, false, false);
		}
		
		/// <summary>
		/// Removes all peers.
		/// </summary>
		public void UnlinkAll()
		{
			UnlinkAll(null);
		}
		
		
		/// <summary>
		/// Removes all peers.
		/// </summary>
		/// <param name="reason">The reason.</param>
		public void UnlinkAll(string reason)
		{
			// Peer IDs are copied under the lock, then unlinked outside it. Unlink removes entries
			// from Links, so they cannot be removed while the keys are enumerated.
			var peerIds = new List<string>();
			lock (LinksLock)
			{
				foreach (var peerId in Links.Keys)
				{
					peerIds.Add(peerId);
				}
			}
			foreach (var peerId in peerIds)
			{
				Unlink(peerId, reason);
			}
		}

		/// <summary>
		/// Receives an OfferAnswer from the specified peer ID.
		/// </summary>
		/// <param name="offerAnswer">The offer answer.</param>
		/// <param name="peerId">The peer ID.</param>
		public void ReceiveOfferAnswer(OfferAnswer offerAnswer, string peerId)
		{
			ReceiveOfferAnswer(offerAnswer, peerId, null);
		}
		
		/// <summary>
		/// Receives an OfferAnswer from the specified peer ID.
		/// </summary>
		/// <param name="offerAnswer">The offer answer.</param>
		/// <param name="peerId">The peer ID.</param>
		/// <param name="peerState">An object representing peer state. May contain 
		/// information about WebRTC restrictions including audio-only or video-only.</param>
		public bool ReceiveOfferAnswer(OfferAnswer offerAnswer, string peerId, object peerState)
		{
			// The peer ID is used as a dictionary key, so null is rejected up front.
			if (peerId == null)
			{
				throw new Exception("Peer ID cannot be null.");
			}
			// The lookup, any drop and CacheLink happen under one lock, so competing offers and
			// Link calls for the same peer are serialized.
			lock (LinksLock) ///lock
			{
				Link link = GetLink(peerId);
				if (offerAnswer.IsOffer)
				{
					if (link != null)
					{
						// An opened link means the peer is starting over. The old link is dropped
						// with newOfferReceived set, and a new link is built below for this offer.
						if (link.IsOpened)
						{
							var exceptionMessage = "Peer is offering new link.";
							DropLink(peerId, new Exception(exceptionMessage), exceptionMessage, false, false, false, false, false, true);
						}
						else
						{
							// Both sides offered at once. The larger tie breaker keeps its offer,
							// so if ours compares greater the incoming offer is ignored and the
							// peer is expected to answer ours. An offer without a tie breaker
							// always makes this side yield. Otherwise our pending link is dropped
							// with switchingRoles set, and we answer.
							if (offerAnswer.TieBreaker != null && link.TieBreaker.CompareTo(offerAnswer.TieBreaker) > 0)
							{
								Log.Debug("Competing offer detected/ignored. Other side will switch to answering role.");
								return false;
							}
							var exceptionMessage = "Competing offer detected. Switching to answering role.";
							DropLink(peerId, new Exception(exceptionMessage), exceptionMessage, false, false, true, false, false, false);
						}
					}
					// The offer rides along as state. Its callback accepts the offer and, only
					// after a successful accept, creates the answer.
					CacheLink(peerId, peerState, ReceiveOfferAnswerCacheLinkCallback, offerAnswer);
				}
				else
				{
					if (link != null)
					{
						Accept(link, offerAnswer, null);
					}
					else
					{
						// An answer only makes sense for a link that sent an offer, so without a
						// link it is rejected.
						Log.Warn("Answer received, but no link exists!");
						return false;
					}
				}
			}
			return true;
		}
		
		void ReceiveOfferAnswerCacheLinkCallback(Link link, object state)
		{
			if (link != null)
			{
				var offerAnswer = (OfferAnswer)state;
				Accept(link, offerAnswer, ReceiveOfferAnswerCacheLinkAcceptCallback);
			}
		}
		
		void ReceiveOfferAnswerCacheLinkAcceptCallback(AcceptSuccessArgs e)
		{
			CreateAndSendAnswer(e.Link);
		}

		/// <summary>
		/// Receives a candidate from the specified peer ID.
		/// </summary>
		/// <param name="candidate">The candidate.</param>
		/// <param name="peerId">The peer ID.</param>
		public void ReceiveCandidate(Candidate candidate, string peerId)
		{
			if (peerId == null)
			{
				throw new Exception("Peer ID cannot be null.");
			}
			// A candidate can arrive before its link has finished initializing. It is then kept
			// per peer and replayed by OnLinkInitialize.
			var link = GetLink(peerId);
			if (link == null)
			{
				lock (EarlyCandidatesLock)
				{
					List<Candidate> earlyCandidates = null;
					if (!EarlyCandidates.TryGetValue(peerId, out earlyCandidates))
					{
						earlyCandidates = new List<Candidate>();
						EarlyCandidates[peerId] = earlyCandidates;
					}
					earlyCandidates.Add(candidate);
				}
				Log.Debug("Candidate cached for future link that does not yet exist.");
			}
			else
			{
				link.AddRemoteCandidate(candidate);
			}
		}

		/// <summary>
		/// Sends RTP packets to all peers using the specified RTP stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="format">The format.</param>
		/// <param name="packet">The packet.</param>
		public IntegerMap SendRTP(Stream stream, StreamFormat format, RTPPacket packet)
		{
			// Sends to a snapshot, so no lock is held during sends. The results are keyed by peer
			// ID.
			var links = GetLinks();
			var results = new IntegerMap();
			foreach (var link in links)
			{
				results[link.PeerId] = link.SendRTP(stream, format, packet);
			}
			return results;
		}
		
		/// <summary>
		/// Sends RTP packets to one peer using the specified RTP stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="format">The format.</param>
		/// <param name="packet">The packet.</param>
		/// <param name="peerId">The peerId.</param>
		public int SendRTP(Stream stream, StreamFormat format, RTPPacket packet, string peerId)
		{
			Link link = null;
			lock (LinksLock)
			{
				if (!Links.TryGetValue(peerId, out link))
				{ ///validate peerId
					link = null;
				}
			}
			if (link != null)
			{
				return link.SendRTP(stream, format, packet);
			}
			else
			{
				// -1 means there is no link for this peer.
				return -1;
			}
		}
		
		/// <summary>
		/// Sends SCTP packets to all peers using the specified SCTP stream.
		/// </summary>
		/// <param name="sendArgs">The send args.</param>
		public void SendSCTP(SendSCTPArgs sendArgs)
		{
			var links = GetLinks();
			foreach (var link in links)
			{
				link.SendSCTP(sendArgs);
			}
		}
		
		/// <summary>
		/// Sends SCTP packets to one peer using the specified SCTP stream.
		/// </summary>
		/// <param name="sendArgs">The send args.</param>
		/// <param name="peerId">The peerId.</param>
		public bool SendSCTP(SendSCTPArgs sendArgs, string peerId)
		{
			Link link = null;
			lock (LinksLock)
			{
				if (!Links.TryGetValue(peerId, out link))
				{ ///validate peerId
					link = null;
				}
			}
			if (link != null)
			{
				link.SendSCTP(sendArgs);
				return true;
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// Sends RTCP packets to all peers using the specified RTP stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="packet">The packet.</param>
		public IntegerMap SendRTCP(Stream stream, RTCPPacket packet)
		{
			return SendRTCP(stream, new RTCPPacket[] { packet });
		}
		
		/// <summary>
		/// Sends RTCP packets to one peer using the specified RTP stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="packet">The packet.</param>
		/// <param name="peerId">The peerId.</param>
		public int SendRTCP(Stream stream, RTCPPacket packet, string peerId)
		{
			return SendRTCP(stream, new RTCPPacket[] { packet }, peerId);
		}
		
		/// <summary>
		/// Sends RTCP packets to all peers using the specified RTP stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="packets">The packets.</param>
		public IntegerMap SendRTCP(Stream stream, RTCPPacket[] packets)
		{
			var links = GetLinks();
			var results = new IntegerMap();
			foreach (var link in links)
			{
				results[link.PeerId] = link.SendRTCP(stream, packets);
			}
			return results;
		}
		
		/// <summary>
		/// Sends RTCP packets to one peer using the specified RTP stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="packets">The packets.</param>
		/// <param name="peerId">The peerId.</param>
		public int SendRTCP(Stream stream, RTCPPacket[] packets, string peerId)
		{
			Link link = null;
			lock (LinksLock)
			{
				if (!Links.TryGetValue(peerId, out link))
				{ ///validate peerId
					link = null;
				}
			}
			if (link != null)
			{
				return link.SendRTCP(stream, packets);
			}
			else
			{
				return -1;
			}
		}
		
		/// <summary>
		/// Gets the link for the specified peer ID.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		public Link GetLink(string peerId)
		{
			Link link = null;
			lock (LinksLock)
			{
				if (!Links.TryGetValue(peerId, out link))
				{ ///validate peerId
					link = null;
				}
			}
			return link;
		}
		
		/// <summary>
		/// Gets all of the links for all peers.
		/// </summary>
		public Link[] GetLinks()
		{
			var links = new List<Link>();
			lock (LinksLock)
			{
				foreach (var link in Links.Values)
				{
					links.Add(link);
				}
			}
			return links.ToArray();
		}
		
		/// <summary>
		/// Gets the peer state for the specified peer ID.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		public object GetPeerState(string peerId)
		{
			var link = GetLink(peerId);
			if (link == null)
			{
				return null;
			}
			return link.PeerState;
		}
		
		/// <summary>
		/// Gets the peer IDs of all of the active peers.
		/// </summary>
		public string[] GetPeerIds()
		{
			var peerIds = new List<string>();
			var links = GetLinks();
			foreach (var link in links)
			{
				peerIds.Add(link.PeerId);
			}
			return peerIds.ToArray();
		}
		
		/// <summary>
		/// Gets the peer states of all of the active peers.
		/// </summary>
		public Dictionary<string, object> GetPeerStates()
		{
			var peerStates = new Dictionary<string, object>();
			var links = GetLinks();
			foreach (var link in links)
			{
				peerStates[link.PeerId] = link.PeerState;
			}
			return peerStates;
		}
		
		/// <summary>
		/// Determines whether this instance is linked to the specified peerId.
		/// </summary>
		/// <param name="peerId">The peer ID.</param>
		public bool IsLinked(string peerId)
		{
			return GetLink(peerId) != null;
		}
		#endregion

		#region Creating

		void CreateAndSendOffer(Link link)
		{
			CreateAndSend(link, true);
		}

		void CreateAndSendAnswer(Link link)
		{
			CreateAndSend(link, false);
		}
		
		/// <summary>
		/// The timer is started before the offer or answer is created. This bounds the whole setup,
		/// including signalling and connectivity checks, by Timeout milliseconds. A negative
		/// Timeout is passed through unchanged and only logged.
		/// </summary>
		void CreateAndSend(Link link, bool initiator)
		{
			//start timer
			var timeoutTimer = AddTimeoutTimer(link);
			if (Timeout < 0)
			{
				Log.Info("Conference timeout disabled. Link will not time out.");
			}
			timeoutTimer.Start(Timeout);
			
			//create args
			var createArgs = new CreateArgs
			{
				OnFailure = OnCreateFailure,
				OnSuccess = OnCreateSuccess
			};

			//create offer/answer
			if (initiator)
			{
				link.CreateOffer(createArgs);
			}
			else
			{
				link.CreateAnswer(createArgs);
			}
		}

		#endregion

		#region Timeout Timer

		/// <summary>
		/// Builds one diagnostic message by appending each failed check. For example, a peer that
		/// was reached but a server that did not respond gives "Link timed out before a connection
		/// could be made. No responses were received from the STUN/TURN server (the server could
		/// not be reached)."
		/// </summary>
		void TimerTimeoutCallback(object state)
		{
			var link = (Link)state;
			var exceptionMessage = "Link timed out before a connection could be made.";
			bool serversProvided = ServerAddresses != null && ServerAddresses.Length > 0;
			if (!link.ReachedPeer)
			{
				var reason = "No SDP messages were received from the signalling server (the peer could not be reached).";
				Log.Warn(reason);
				exceptionMessage = string.Format("{0} {1}", exceptionMessage, reason);
			}
			if (!link.ReachedServer)
			{
				if (serversProvided)
				{
					var reason = "No responses were received from the STUN/TURN server (the server could not be reached).";
					Log.Warn(reason);
					exceptionMessage = string.Format("{0} {1}", exceptionMessage, reason);
				}
				else
				{
					var reason = "A STUN/TURN server was not provided - make sure this device has a publicly-accessible IP address.";
					Log.Warn(reason);
					exceptionMessage = string.Format("{0} {1}", exceptionMessage, reason);
				}
			}
			if (link.LocalOfferAnswer == null)
			{
				Log.Error("A local offer/answer was not created!");
			}
			if (link.RemoteOfferAnswer == null)
			{
				Log.Error("A remote offer/answer was not received!");
			}
			// Error when every private-typed candidate also has an address in PrivatePrefixes.
			// Only a warning when all candidates are private-typed but some address falls outside
			// those prefixes.
			if (link.AllLocalCandidates.Length == 0)
			{
				Log.Error("No local candidates were created!");
			}
			else if (OnlyPrivateCandidateTypes(link.AllLocalCandidateTypes))
			{
				if (OnlyPrivateCandidates(link.AllLocalCandidates))
				{
					Log.Error("All local candidates were in the private IP range.");
				}
				else
				{
					Log.Warn("All local candidates were private.");
				}
			}
			if (link.AllRemoteCandidates.Length == 0)
			{
				Log.Error("No remote candidates were received!");
			}
			else if (OnlyPrivateCandidateTypes(link.AllRemoteCandidateTypes))
			{
				if (OnlyPrivateCandidates(link.AllRemoteCandidates))
				{
					Log.Error("All remote candidates were in the private IP range.");
				}
				else
				{
					Log.Warn("All remote candidates were private.");
				}
			}
			// timedOut is true so that DropLink proceeds without stopping a timer that has already
			// fired.
			DropLink(link.PeerId, new Exception(exceptionMessage), "Link timed out.", true, false, false, false, false, false);
		}
		
		bool OnlyPrivateCandidateTypes(CandidateType[] candidateTypes)
		{
			foreach (var candidateType in candidateTypes)
			{
				if (candidateType != CandidateType.Private)
				{
					return false;
				}
			}
			return true;
		}
		
		bool IsPrivate(string ipAddress)
		{
			foreach (var prefix in PrivatePrefixes)
			{
				if (ipAddress.StartsWith(prefix))
				{
					return true;
				}
			}
			return false;
		}
		
		bool OnlyPrivateCandidates(Candidate[] candidates)
		{
			foreach (var candidate in candidates)
			{
				if (candidate.Type != CandidateType.Private)
				{
					return false;
				}
				var candidateAttrParts = candidate.SdpCandidateAttribute.Substring(candidate.SdpCandidateAttribute.IndexOf("candidate:") + "candidate:".Length).Split(' ');
				var ipAddress = candidateAttrParts[4];
				// Lowercased so that hexadecimal IPv6 prefixes match regardless of case.
				if (!IsPrivate(ipAddress.ToLower()))
				{
					return false;
				}
			}
			return true;
		}
		
		#endregion

		#region Create/Accept

		void OnCreateFailure(CreateFailureArgs e)
		{
			DropLink(e.Link.PeerId, e.Exception, "Create failed.", false, false, false, false, false, false);
		}

		/// <summary>
		/// A failure while forwarding the created offer or answer is logged only; the link stays
		/// up.
		/// </summary>
		void OnCreateSuccess(CreateSuccessArgs e)
		{
			try
			{
				RaiseLinkOfferAnswer(e.Link, e.OfferAnswer);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise created offer/answer.", exception);
			}
		}
		
		/// <summary>
		/// onSuccess is null for an answer because nothing more needs to be sent.
		/// </summary>
		void Accept(Link link, OfferAnswer offerAnswer, SingleAction<AcceptSuccessArgs> onSuccess)
		{
			var acceptArgs = new AcceptArgs(offerAnswer)
			{
				OnSuccess = onSuccess,
				OnFailure = OnAcceptFailure
			};
			link.Accept(acceptArgs);
		}
		
		void OnAcceptFailure(AcceptFailureArgs e)
		{
			DropLink(e.Link.PeerId, e.Exception, "Accept failed.", false, false, false, false, false, false);
		}

		#endregion

		#region Link Events

		/// <summary>
		/// Removes before adding, so attaching the same link twice never doubles its events.
		/// </summary>
		void AttachEvents(Link link)
		{
			link.OnRemoteOfferAnswer -= OnLinkRemoteOfferAnswerEvent;
			link.OnCandidate -= OnLinkCandidateEvent;
			link.OnRemoteCandidate -= OnLinkRemoteCandidateEvent;
			link.OnLocalAddresses -= OnLinkLocalAddressesEvent;
			link.OnInit -= OnLinkInitEvent;
			link.OnUp -= OnLinkUpEvent;
			link.OnReceiveRTP -= OnLinkReceiveRTPEvent;
			link.OnReceiveSCTP -= OnLinkReceiveSCTPEvent;
			link.OnReceiveRTCP -= OnLinkReceiveRTCPEvent;
			link.OnSendRTP -= OnLinkSendRTPEvent;
			link.OnSendRTCP -= OnLinkSendRTCPEvent;
			link.OnDown -= OnLinkDownEvent;
			link.OnRemoteOfferAnswer += OnLinkRemoteOfferAnswerEvent;
			link.OnCandidate += OnLinkCandidateEvent;
			link.OnRemoteCandidate += OnLinkRemoteCandidateEvent;
			link.OnLocalAddresses += OnLinkLocalAddressesEvent;
			link.OnInit += OnLinkInitEvent;
			link.OnUp += OnLinkUpEvent;
			link.OnReceiveRTP += OnLinkReceiveRTPEvent;
			link.OnReceiveSCTP += OnLinkReceiveSCTPEvent;
			link.OnReceiveRTCP += OnLinkReceiveRTCPEvent;
			link.OnSendRTP += OnLinkSendRTPEvent;
			link.OnSendRTCP += OnLinkSendRTCPEvent;
			link.OnDown += OnLinkDownEvent;
		}

		void DetachEvents(Link link)
		{
			link.OnRemoteOfferAnswer -= OnLinkRemoteOfferAnswerEvent;
			link.OnCandidate -= OnLinkCandidateEvent;
			link.OnRemoteCandidate -= OnLinkRemoteCandidateEvent;
			link.OnLocalAddresses -= OnLinkLocalAddressesEvent;
			link.OnInit -= OnLinkInitEvent;
			link.OnUp -= OnLinkUpEvent;
			link.OnReceiveRTP -= OnLinkReceiveRTPEvent;
			link.OnReceiveSCTP -= OnLinkReceiveSCTPEvent;
			link.OnReceiveRTCP -= OnLinkReceiveRTCPEvent;
			link.OnSendRTP -= OnLinkSendRTPEvent;
			link.OnSendRTCP -= OnLinkSendRTCPEvent;
			link.OnDown -= OnLinkDownEvent;
		}

		void ProcessOnLinkInit(LinkInitArgs e)
		{
			RaiseLinkInit(e);
		}

		/// <summary>
		/// Reports the link as up only if its timeout timer is still registered and Stop returns
		/// true. A false Stop means the timeout won the race, so the link is closed instead of
		/// being reported up. If no timer is registered, the link was already dropped or timed out,
		/// and the event is ignored.
		/// </summary>
		void ProcessOnLinkUp(LinkUpArgs e)
		{
			TimeoutTimer timeoutTimer = GetTimeoutTimer(e.Link.PeerId);
			if (timeoutTimer != null)
			{
				RemoveTimeoutTimer(e.Link.PeerId);
				if (timeoutTimer.Stop())
				{
					RaiseLinkUp(e);
				}
				else
				{
					e.Link.Close();
				}
			}
		}
		
		/// <summary>
		/// Listeners are told first. The drop passes closed as true because the link is already
		/// down. A retry then calls Link with the same peer and state, which sends a fresh offer.
		/// </summary>
		void ProcessOnLinkDown(LinkDownArgs e)
		{
			RaiseLinkDown(e);
			DropLink(e.Link.PeerId, e.Exception, e.Reason, false, true, e.IsSwitchingRoles, e.DeadStreamDetected, e.RelayFailureDetected, e.NewOfferReceived);
			if (e.Retry)
			{
				Link(e.Link.PeerId, e.Link.PeerState);
			}
		}
		
		void ProcessOnLinkReceiveRTP(LinkReceiveRTPArgs e)
		{
			try
			{
				RaiseLinkReceiveRTP(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link-received RTP packets.", exception);
			}
		}
		
		void ProcessOnLinkReceiveSCTP(LinkReceiveSCTPArgs e)
		{
			try
			{
				RaiseLinkReceiveSCTP(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link-received SCTP packets.", exception);
			}
		}
		
		void ProcessOnLinkReceiveRTCP(LinkReceiveRTCPArgs e)
		{
			try
			{
				RaiseLinkReceiveRTCP(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link-received RTCP packets.", exception);
			}
		}
		
		void ProcessOnLinkSendRTP(LinkSendRTPArgs e)
		{
			try
			{
				RaiseLinkSendRTP(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link-sent RTP packets.", exception);
			}
		}
		
		void ProcessOnLinkSendRTCP(LinkSendRTCPArgs e)
		{
			try
			{
				RaiseLinkSendRTCP(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link-sent RTCP packets.", exception);
			}
		}
		
		void ProcessOnLinkRemoteOfferAnswer(LinkOfferAnswerArgs e)
		{
			try
			{
				RaiseLinkRemoteOfferAnswer(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link remote offer/answer.", exception);
			}
		}
		
		void ProcessOnLinkCandidate(LinkCandidateArgs e)
		{
			try
			{
				RaiseLinkCandidate(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link candidate.", exception);
			}
		}
		
		void ProcessOnLinkRemoteCandidate(LinkCandidateArgs e)
		{
			try
			{
				RaiseLinkRemoteCandidate(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link remote candidate.", exception);
			}
		}
		
		void ProcessOnLinkLocalAddresses(LinkLocalAddressesArgs e)
		{
			try
			{
				RaiseLinkLocalAddresses(e);
			}
			catch (Exception exception)
			{
				Log.Error("Could not raise link local addresses.", exception);
			}
		}

		#endregion

		#region Link Lifecycle

		/// <summary>
		/// Creates a link unless MaxLinks is reached; 0 or less means no limit. For example, with
		/// MaxLinks 2 and two entries in Links, no link is made and the callback gets null. Links
		/// only holds links that have finished initializing, so links still initializing are not
		/// counted. Both callers hold LinksLock while Links.Count is read.
		/// </summary>
		void CacheLink(string peerId, object peerState, DoubleAction<Link, object> callback, object state)
		{
			Link link = null; ///In case MaxLinks is reached.
			if (MaxLinks <= 0 || Links.Count < MaxLinks)
			{
				link = new Link();

				// store base data
				if (peerId != null) link.SetDynamicValue(PeerIdKey, peerId);
				if (peerState != null) link.SetDynamicValue(PeerStateKey, peerState);

				// store link data
				link.SetDynamicValue(CallbackKey, callback);
				if (state != null)
				{
					link.SetDynamicValue(StateKey, state);
				}

				// get server details
				string[] serverAddresses = null;
				string[] relayUsernames = null;
				string[] relayPasswords = null;
				string[] relayRealms = null;

				// parse out servers
				if (ServerAddresses != null)
				{
					// Per-server copies, aligned by index with ServerAddresses. A missing relay
					// entry becomes an empty string. For example, three servers and one relay
					// username give ["u", "", ""].
					serverAddresses = new string[ServerAddresses.Length];
					relayUsernames = new string[ServerAddresses.Length];
					relayPasswords = new string[ServerAddresses.Length];
					relayRealms = new string[ServerAddresses.Length];

					// copy to server list
					for (var i = 0; i < serverAddresses.Length; i++)
					{
						serverAddresses[i] = ServerAddresses[i];

						// relay servers
						relayUsernames[i] = (RelayUsernames != null && i < RelayUsernames.Length) ? RelayUsernames[i] : string.Empty;
						relayPasswords[i] = (RelayPasswords != null && i < RelayPasswords.Length) ? RelayPasswords[i] : string.Empty;
						relayRealms[i] = (RelayRealms != null && i < RelayRealms.Length) ? RelayRealms[i] : string.Empty;
					}

					// randomize list
					if (RandomizeServers && serverAddresses.Length > 1)
					{
						// shuffle all server arrays
						for (var i = serverAddresses.Length - 1; i > 0; i--)
						{
							var swap = LockedRandomizer.Next(i + 1);

							var address = serverAddresses[i];
							serverAddresses[i] = serverAddresses[swap];
							serverAddresses[swap] = address;

							var username = relayUsernames[i];
							relayUsernames[i] = relayUsernames[swap];
							relayUsernames[swap] = username;

							var password = relayPasswords[i];
							relayPasswords[i] = relayPasswords[swap];
							relayPasswords[swap] = password;

							var realm = relayRealms[i];
							relayRealms[i] = relayRealms[swap];
							relayRealms[swap] = realm;
						}
					}
				}

				// init
				link.Initialize(
					serverAddresses, 
					relayUsernames, 
					relayPasswords, 
					relayRealms, 
					Streams, 
					OnLinkInitialize
				);
			}
			// The callback runs here only when no link was created. Otherwise OnLinkInitialize
			// runs it once initialization completes.
			if (link == null)
			{
				callback(link, state);
			}
		}
		
		void OnLinkInitialize(Link link)
		{
			// unpack base data
			var peerId = link.GetDynamicValue(PeerIdKey) as string;
			var peerState = link.GetDynamicValue(PeerStateKey);

			// unpack
			var callback = (DoubleAction<Link, object>)link.GetDynamicValue(CallbackKey);
			// Unset after reading so the callback cannot run twice for the same link.
			link.UnsetDynamicValue(CallbackKey);
			var state = link.GetDynamicValue(StateKey);

			// store data
			link.PeerId = peerId;
			link.PeerState = peerState;
			link.Conference = this;
			link.CopyFrom(this); ///Copies dynamic properties from conference.

			// add link
			AttachEvents(link);
			// Any previous entry for this peer is overwritten. The link must be in Links before
			// the early candidates are replayed. Otherwise ReceiveCandidate would cache them again
			// instead of passing them to the link.
			lock (LinksLock)
			{
				Links[link.PeerId] = link;
			}

			// add early candidates
			List<Candidate> earlyCandidates = null;
			lock (EarlyCandidatesLock)
			{
				if (!EarlyCandidates.TryGetValue(link.PeerId, out earlyCandidates))
				{
					earlyCandidates = null;
				}
			}
			if (earlyCandidates != null)
			{
				foreach (var earlyCandidate in earlyCandidates)
				{
					ReceiveCandidate(earlyCandidate, link.PeerId);
				}
				lock (EarlyCandidatesLock)
				{
					EarlyCandidates.Remove(link.PeerId);
				}
			}

			// callback
			callback(link, state);
		}

		/// <summary>
		/// Drops a link, arbitrating with its timeout timer. The timer is removed first so that it
		/// is handled once only. If a timer exists and this is not the timeout itself, the drop
		/// goes ahead only when Stop returns true. Otherwise the drop is skipped and true is
		/// returned, leaving the timeout callback to drop the link. A timed-out drop skips Stop,
		/// because the timer has already fired.
		/// </summary>
		bool DropLink(string peerId, Exception exception, string reason, bool timedOut, bool closed, bool switchingRoles, bool deadStreamDetected, bool relayFailureDetected, bool newOfferReceived)
		{
			TimeoutTimer timeoutTimer = GetTimeoutTimer(peerId);
			if (timeoutTimer != null)
			{
				RemoveTimeoutTimer(peerId);
				if (timedOut || timeoutTimer.Stop())
				{
					return PerformDropLink(peerId, exception, reason, timedOut, closed, switchingRoles, deadStreamDetected, relayFailureDetected, newOfferReceived);
				}
				return true;
			}
			return PerformDropLink(peerId, exception, reason, timedOut, closed, switchingRoles, deadStreamDetected, relayFailureDetected, newOfferReceived);
		}
		
		/// <summary>
		/// The link is removed from Links before Down is raised. This way handlers, and any
		/// re-entrant drop or retry for the same peer, find no link, and a second drop returns
		/// false. When closed is true, the link itself reported going down, so it is neither raised
		/// down nor closed again.
		/// </summary>
		bool PerformDropLink(string peerId, Exception exception, string reason, bool timedOut, bool closed, bool switchingRoles, bool deadStreamDetected, bool relayFailureDetected, bool newOfferReceived)
		{
			// unpack
			Link link = GetLink(peerId);
			if (link == null)
			{
				return false;
			}

			// remove link
			lock (LinksLock)
			{
				Links.Remove(peerId);
			}

			// perform drop
			if (!closed)
			{
				link.RaiseDown(exception, reason, timedOut, switchingRoles, deadStreamDetected, relayFailureDetected, newOfferReceived);
			}
			// Detached before Close so events raised while closing do not reach this conference.
			DetachEvents(link);
			if (!closed)
			{
				link.Close(new CloseArgs(reason));
			}

			// success
			return true;
		}

		#endregion

		#region Links

		/// <summary>
		/// Only one timer per peer: any earlier timer is stopped and replaced so it cannot fire
		/// against a newer link.
		/// </summary>
		TimeoutTimer AddTimeoutTimer(Link link)
		{
			var timeoutTimer = new TimeoutTimer(TimerTimeoutCallback, link);
			lock (TimeoutTimersLock)
			{
				if (TimeoutTimers.ContainsKey(link.PeerId))
				{
					TimeoutTimers[link.PeerId].Stop();
					TimeoutTimers.Remove(link.PeerId);
				}
				TimeoutTimers[link.PeerId] = timeoutTimer;
			}
			return timeoutTimer;
		}
		
		bool RemoveTimeoutTimer(string peerId)
		{
			lock (TimeoutTimersLock)
			{
				return TimeoutTimers.Remove(peerId);
			}
		}
		
		TimeoutTimer GetTimeoutTimer(string peerId)
		{
			TimeoutTimer timeoutTimer = null;
			lock (TimeoutTimersLock)
			{
				if (!TimeoutTimers.TryGetValue(peerId, out timeoutTimer))
				{
					timeoutTimer = null;
				}
			}
			return timeoutTimer;
		}

		#endregion

		#region Raise

		/// <summary>
		/// The offer or answer is sent through the signal provider before local listeners see it.
		/// Handler exceptions go to OnUnhandledException. If that does not mark them handled, they
		/// are rethrown asynchronously so this call returns normally.
		/// </summary>
		void RaiseLinkOfferAnswer(Link link, OfferAnswer offerAnswer)
		{
			if (SignalProvider != null)
			{
				try
				{
					SignalProvider.SendOfferAnswer(new SendOfferAnswerArgs
					{
						OfferAnswer = offerAnswer,
						PeerId = link.PeerId,
						PeerState = link.PeerState
					});
				}
				catch (Exception e)
				{
					if (!RaiseUnhandledException(e))
					{
						AsyncException.AsyncThrow(e, "SignalProvider -> SendOfferAnswer");
					}
				}
			}
			// Copied to a local so an unsubscribe between the null check and the call cannot cause
			// a null invocation.
			var onLinkOfferAnswer = OnLinkOfferAnswer;
			if (onLinkOfferAnswer != null)
			{
				try
				{
					onLinkOfferAnswer(new LinkOfferAnswerArgs
					{
						Conference = this,
						Link = link,
						OfferAnswer = offerAnswer,
						DynamicProperties = DynamicProperties
					});
				}
				catch (Exception e)
				{
					if (!RaiseUnhandledException(e))
					{
						AsyncException.AsyncThrow(e, "Conference -> OnLinkOfferAnswer");
					}
				}
			}
		}

		void RaiseLinkRemoteOfferAnswer(LinkOfferAnswerArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkRemoteOfferAnswer = OnLinkRemoteOfferAnswer;
			if (onLinkRemoteOfferAnswer != null)
			{
				try
				{
					onLinkRemoteOfferAnswer(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkRemoteOfferAnswer");
					}
				}
			}
		}

		void RaiseLinkCandidate(LinkCandidateArgs e)
		{
			if (SignalProvider != null)
			{
				try
				{
					SignalProvider.SendCandidate(new SendCandidateArgs
					{
						Candidate = e.Candidate,
						PeerId = e.Link.PeerId,
						PeerState = e.Link.PeerState
					});
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "SignalProvider -> SendCandidate");
					}
				}
			}
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkCandidate = OnLinkCandidate;
			if (onLinkCandidate != null)
			{
				try
				{
					onLinkCandidate(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkCandidate");
					}
				}
			}
		}

		void RaiseLinkRemoteCandidate(LinkCandidateArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkRemoteCandidate = OnLinkRemoteCandidate;
			if (onLinkRemoteCandidate != null)
			{
				try
				{
					onLinkRemoteCandidate(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkRemoteCandidate");
					}
				}
			}
		}

		void RaiseLinkInit(LinkInitArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkInit = OnLinkInit;
			if (onLinkInit != null)
			{
				try
				{
					onLinkInit(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkInit");
					}
				}
			}
		}
		
		void RaiseLinkUp(LinkUpArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkUp = OnLinkUp;
			if (onLinkUp != null)
			{
				try
				{
					onLinkUp(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkUp");
					}
				}
			}
		}
		
		void RaiseLinkDown(LinkDownArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkDown = OnLinkDown;
			if (onLinkDown != null)
			{
				try
				{
					onLinkDown(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkDown");
					}
				}
			}
		}
		
		void RaiseLinkReceiveRTP(LinkReceiveRTPArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkReceiveRTP = OnLinkReceiveRTP;
			if (onLinkReceiveRTP != null)
			{
				try
				{
					onLinkReceiveRTP(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkReceiveRTP");
					}
				}
			}
		}
		
		void RaiseLinkReceiveSCTP(LinkReceiveSCTPArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkReceiveSCTP = OnLinkReceiveSCTP;
			if (onLinkReceiveSCTP != null)
			{
				try
				{
					onLinkReceiveSCTP(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkReceiveSCTP");
					}
				}
			}
		}
		
		void RaiseLinkReceiveRTCP(LinkReceiveRTCPArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkReceiveRTCP = OnLinkReceiveRTCP;
			if (onLinkReceiveRTCP != null)
			{
				try
				{
					onLinkReceiveRTCP(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkReceiveRTCP");
					}
				}
			}
		}
		
		void RaiseLinkSendRTP(LinkSendRTPArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkSendRTP = OnLinkSendRTP;
			if (onLinkSendRTP != null)
			{
				try
				{
					onLinkSendRTP(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkSendRTP");
					}
				}
			}
		}
		
		void RaiseLinkSendRTCP(LinkSendRTCPArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkSendRTCP = OnLinkSendRTCP;
			if (onLinkSendRTCP != null)
			{
				try
				{
					onLinkSendRTCP(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkSendRTCP");
					}
				}
			}
		}
		
		void RaiseLinkLocalAddresses(LinkLocalAddressesArgs e)
		{
			e.Conference = this;
			e.DynamicProperties = DynamicProperties;
			var onLinkLocalAddresses = OnLinkLocalAddresses;
			if (onLinkLocalAddresses != null)
			{
				try
				{
					onLinkLocalAddresses(e);
				}
				catch (Exception exception)
				{
					if (!RaiseUnhandledException(exception))
					{
						AsyncException.AsyncThrow(exception, "Conference -> OnLinkLocalAddresses");
					}
				}
			}
		}
		
		/// <summary>
		/// Returns Handled only when a handler exists. A handler's own exception is rethrown
		/// asynchronously, and e.Handled is still returned.
		/// </summary>
		bool RaiseUnhandledException(Exception exception)
		{
			var onUnhandledException = OnUnhandledException;
			if (onUnhandledException != null)
			{
				var e = new UnhandledExceptionArgs { Exception = exception };
				try
				{
					onUnhandledException(e);
				}
				catch (Exception secondaryException)
				{
					AsyncException.AsyncThrow(secondaryException, "Conference -> OnUnhandledException");
				}
				return e.Handled;
			}
			return false;
		}

		#endregion
	}
}
