using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VALMEBEX.IceLink
{ 
	/// <summary>
	/// A link between peers. Perform the following steps to establish a link with a peer:
	/// 1) Call Initialize.
	/// 2) Call CreateOffer (or CreateAnswer). The returned offer/answer must be sent to the peer.
	/// 3) Call Accept. The returned offer/answer must be sent to the peer.
	/// 4) Call AddRemoteCandidate for each candidate sent by the peer or trickled by the peer.
	/// </summary>
	public abstract class BaseLink : BaseConference
	{
		bool _Controlling = false;
		bool _WasUp = false;
		string _TieBreaker = Guid.NewGuid().ToString();
		List<Candidate> _AllLocalCandidates = new List<Candidate>();
		private object _AllLocalCandidatesLock = new object();
		bool _ReachedServer = false;
		List<Candidate> _AllRemoteCandidates = new List<Candidate>();
		private object _AllRemoteCandidatesLock = new object();
		bool _ReachedPeer = false;
		OfferAnswer _LocalOfferAnswer = null;
		OfferAnswer _RemoteOfferAnswer = null;
		bool _IsCreating = false;
		bool _HasCreated = false;
		bool _IsAccepting = false;
		bool _HasAccepted = false;
		bool _IsClosing = false;
		bool _HasClosed = false;
		List<Candidate> EarlyCandidates = new List<Candidate>();
		bool _IsOpening = false;
		bool _HasOpened = false;
		bool _IsOpened = false;
		internal Stream[] _NegotiatedStreams = null;
		// Negotiated streams by agent media index; null where the stream is disabled.
		internal Stream[] _NegotiatedStreamsByMediaIndex = null;
		bool Initialized = false;
		CreateArgs CreateArgs = null;
		AcceptArgs AcceptArgs = null;
		CloseArgs CloseArgs = null;
		SingleAction<Link> InitializeCallback = null;
		private object StateLock = new object();
		private object RaisedLock = new object();
		
		/// <summary>
		/// The peer id.
		/// </summary>      
		public string PeerId
		{
			get;
			set;
		}
		
		/// <summary>
		/// The peer state.
		/// </summary>      
		public object PeerState
		{
			get;
			set;
		}
		
		/// <summary>
		/// The tie-breaker value used to break ties when roles are not decided by the offer/answer.
		/// </summary>      
		public string TieBreaker
		{
			get { return _TieBreaker; }
		}
		
		/// <summary>
		/// Whether this side is controlling.
		/// </summary>      
		public bool Controlling
		{
			get { return _Controlling; }
		}
		
		/// <summary>
		/// Whether on has been raised on this link.
		/// </summary>      
		public bool WasUp
		{
			get { return _WasUp; }
		}
		
		/// <summary>
		/// Whether a server candidate has been added.
		/// </summary>      
		public bool ReachedServer
		{
			get { return _ReachedServer; }
		}
		
		/// <summary>
		/// Whether a peer candidate has been added.
		/// </summary>      
		public bool ReachedPeer
		{
			get { return _ReachedPeer; }
		}
		
		/// <summary>
		/// The local offer.
		/// </summary>      
		public OfferAnswer LocalOfferAnswer
		{
			get { return _LocalOfferAnswer; }
		}
		
		/// <summary>
		/// The remote offer.
		/// </summary>      
		public OfferAnswer RemoteOfferAnswer
		{
			get { return _RemoteOfferAnswer; }
		}
		
		/// <summary>
		/// Whether the link is currently creating an offer/answer.
		/// </summary>      
		public bool IsCreating
		{
			get { return _IsCreating; }
		}
		
		/// <summary>
		/// Whether the link has created an offer/answer.
		/// </summary>
		
	      
		public bool HasCreated
		{
			get { return _HasCreated; }
		}
		
		/// <summary>
		/// Whether the link is currently accepting an offer/answer.
		/// </summary>
		
	      
		public bool IsAccepting
		{
			get { return _IsAccepting; }
		}
		
		/// <summary>
		/// Whether the link has accepted an offer/answer.
		/// </summary>
		
	      
		public bool HasAccepted
		{
			get { return _HasAccepted; }
		}
		
		/// <summary>
		/// Whether the link is currently closing.
		/// </summary>
		
	      
		public bool IsClosing
		{
			get { return _IsClosing; }
		}
		
		/// <summary>
		/// Whether the link has closed.
		/// </summary>
		
	      
		public bool HasClosed
		{
			get { return _HasClosed; }
		}
		
		/// <summary>
		/// Whether the link is currently opening.
		/// </summary>      
		public bool IsOpening
		{
			get { return _IsOpening; }
		}
		
		/// <summary>
		/// Whether the link has opened.
		/// </summary>      
		public bool HasOpened
		{
			get { return _HasOpened; }
		}
		
		/// <summary>
		/// Whether the link is currently open.
		/// </summary>      
		public bool IsOpened
		{
			get { return _IsOpened; }
		}
		
		/// <summary>
		/// The negotiated streams.
		/// </summary>      
		public Stream[] NegotiatedStreams
		{
			get { return _NegotiatedStreams; }
		}
		
		/// <summary>
		/// All local candidates.
		/// </summary>      
		public Candidate[] AllLocalCandidates
		{
			get
			{
				lock (_AllLocalCandidatesLock) { return _AllLocalCandidates.ToArray(); }
			}
		}
		private void CacheLocalCandidate(Candidate candidate)
		{
			lock (_AllLocalCandidatesLock) { _AllLocalCandidates.Add(candidate); }
		}

		/// <summary>
		/// All remote candidates.
		/// </summary>      
		public Candidate[] AllRemoteCandidates
		{
			get
			{
				lock (_AllRemoteCandidatesLock) { return _AllRemoteCandidates.ToArray(); }
			}
		}
		private void CacheRemoteCandidate(Candidate candidate)
		{
			lock (_AllRemoteCandidatesLock) { _AllRemoteCandidates.Add(candidate); }
		}

		/// <summary>
		/// All local candidate types.
		/// </summary>      
		public CandidateType[] AllLocalCandidateTypes
		{
			get
			{
				List<CandidateType> types = new List<CandidateType>();
				foreach (Candidate candidate in AllLocalCandidates)
				{
					types.Add(candidate.Type);
				}
				return types.ToArray();
			}
		}

		/// <summary>
		/// All remote candidate types.
		/// </summary>      
		public CandidateType[] AllRemoteCandidateTypes
		{
			get
			{
				List<CandidateType> types = new List<CandidateType>();
				foreach (Candidate candidate in AllRemoteCandidates)
				{
					types.Add(candidate.Type);
				}
				return types.ToArray();
			}
		}

		/// <summary>
		/// The conference associated with this link, if any.
		/// </summary>      
		public Conference Conference
		{
			get;
			internal set;
		}

		/// <summary>
		/// Occurs when an unhandled exception is raised internally by the library.
		/// Depending on the binding architecture, unhandled exceptions may occur
		/// on a native thread. Without handling this event, unhandled exceptions
		/// are rethrown asynchronously on the UI thread or a ThreadPool thread
		/// by default.
		/// </summary>
		public event SingleAction<UnhandledExceptionArgs> OnUnhandledException;

		/// <summary>
		/// Raised when a link is initialized.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkInitArgs> OnInit;

		/// <summary>
		/// Raised when a link is up.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkUpArgs> OnUp;

		/// <summary>
		/// Raised when an offer/answer is negotiated.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// If the new offer/answer changes the negotiation outcome, AddCandidate must be
		/// called again for any buffered candidates obtained before the new offer/answer
		/// was raised.
		/// </summary>
		public event SingleAction<LinkOfferAnswerArgs> OnOfferAnswer;

		/// <summary>
		/// Raised when a remote offer/answer is added to this link.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkOfferAnswerArgs> OnRemoteOfferAnswer;

		/// <summary>
		/// Raised when a server candidate is obtained.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkCandidateArgs> OnCandidate;

		/// <summary>
		/// Raised when a remote candidate is added to this link.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkCandidateArgs> OnRemoteCandidate;

		/// <summary>
		/// Raised when a link is down.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkDownArgs> OnDown;

		/// <summary>
		/// Raised when RTP is received.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// All members of the returned packets must be read immediately in the handler. The
		/// object reference must not be kept unless all members are first copied to managed objects.
		/// </summary>
		public event SingleAction<LinkReceiveRTPArgs> OnReceiveRTP;

		/// <summary>
		/// Raised when SCTP is received.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// All members of the returned messages must be read immediately in the handler. The
		/// object reference must not be kept unless all members are first copied to managed objects.
		/// </summary>
		public event SingleAction<LinkReceiveSCTPArgs> OnReceiveSCTP;

		/// <summary>
		/// Raised when RTCP is received.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// All members of the returned packets must be read immediately in the handler. The
		/// object reference must not be kept unless all members are first copied to managed objects.
		/// </summary>
		public event SingleAction<LinkReceiveRTCPArgs> OnReceiveRTCP;

		/// <summary>
		/// Raised when RTP is sent.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkSendRTPArgs> OnSendRTP;

		/// <summary>
		/// Raised when RTCP is sent.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkSendRTCPArgs> OnSendRTCP;

		/// <summary>
		/// Raised when local addresses are obtained.
		/// Depending on the binding architecture, event handlers for a link may be called on
		/// a native thread. Any changes to the UI must be properly marshaled to the UI thread.
		/// Long-running operations should not be performed in event handlers.
		/// </summary>
		public event SingleAction<LinkLocalAddressesArgs> OnLocalAddresses;
		
		/// <summary>
		/// Initialize the link with an optional collection of ICE servers.
		/// </summary>
		/// <param name="serverAddresses">ICE servers and their ports.</param>
		/// <param name="relayUsernames">Usernames for any TURN servers.</param>
		/// <param name="relayPasswords">Passwords for any TURN servers.</param>
		/// <param name="relayRealms">Realms for any TURN servers.</param>
		/// <param name="streams">Streams to offer/answer. Only these streams are used in any offer/answer for this link. The same streams are used in all links.</param>
		/// <param name="callback">Invoked when this link is initialized.</param>
		public void Initialize(string[] serverAddresses, string[] relayUsernames, string[] relayPasswords, string[] relayRealms, Stream[] streams, SingleAction<Link> callback)
		{
			ServerAddresses = serverAddresses;
			RelayUsernames = relayUsernames;
			RelayPasswords = relayPasswords;
			RelayRealms = relayRealms;
			Streams = streams;
			InitializeCallback = callback;
			InitializeInternal(InitializeComplete);
		}
		private void InitializeComplete(Link link)
		{
			// The callback is read before Initialized is set, and Initialized is set before the
			// callback runs, so the callback can already call Create or Accept.
			SingleAction<Link> callback = InitializeCallback;
			Initialized = true;

			if (callback != null)
			{
				callback(link);
			}
		}
		
		/// <summary>
		/// Create an offer. Each call to Initialize should be paired with a
		/// call to Create or Accept but not both.
		/// </summary>

		  
		public void CreateOffer(CreateArgs createArgs)
		{
			Create(createArgs, true);
		}
		
		/// <summary>
		/// Create an answer. Each call to Initialize should be paired with a
		/// call to Create or Accept but not both.
		/// </summary>

		  
		public void CreateAnswer(CreateArgs createArgs)
		{
			Create(createArgs, false);
		}
		private void Create(CreateArgs createArgs, bool controlling)
		{
			if (createArgs == null) { throw new Exception("createArgs cannot be null."); }
			
			if (RtpPortMin > RtpPortMax)
			{
				throw new Exception("RTPPortMin cannot be greater than RTPPortMax.");
			}

			if (SctpPortMin > SctpPortMax)
			{
				throw new Exception("SCTPPortMin cannot be greater than SCTPPortMax.");
			}

			if (!Initialized)
			{
				throw new Exception("Link must be initialized before an offer/answer can be created.");
			}

			try
			{
				lock (StateLock)
				{
					// Create runs at most once per link. A second call only logs a warning, and
					// unlike Close it does not report completion to the second caller's args.
					if (IsCreating || HasCreated)
					{
						Log.Warn("Create can only be invoked once.");
						return;
					}

					_Controlling = controlling;
					CreateArgs = createArgs;
					// These flags are set under the lock before CreateInternal runs, so a
					// concurrent call is rejected even while creation is still pending.
					_IsCreating = true;
					_HasCreated = false;
				}

				CreateInternal(createArgs, OnCreateSuccess, OnCreateFailure);
			}
			catch (Exception ex)
			{
				// Covers both a synchronous throw from CreateInternal and the state-lock section.
				// On this path the flags are not reset, so _IsCreating can remain true.
				Log.Error("Could not create offer/answer.", ex);
				RaiseCreateFailure(createArgs, ex);
				RaiseCreateComplete(createArgs);
			}
		}
		private void OnCreateSuccess(OfferAnswer offerAnswer)
		{
			CreateArgs createArgs = CreateArgs;
			lock (StateLock)
			{
				_IsCreating = false;
				_HasCreated = true;
				
				// When accept finished first, this is the only point where buffered remote
				// candidates get applied. As in OnAcceptSuccess, an exception from
				// AddRemoteCandidateInternal is caught and logged per candidate.
				if (HasAccepted)
				{
					foreach (Candidate candidate in EarlyCandidates)
					{
						try { AddRemoteCandidateInternal(candidate); }
						catch (Exception ex) { Log.Error("Could not add early remote candidate.", ex); }
					}
				}
			}

			// Whether this is an offer follows the role chosen in Create: CreateOffer gives
			// controlling/offer, and CreateAnswer gives non-controlling/answer.
			offerAnswer.IsOffer = Controlling;
			offerAnswer.TieBreaker = TieBreaker;
			RaiseOfferAnswer(offerAnswer);

			if (createArgs != null)
			{
				RaiseCreateSuccess(createArgs, offerAnswer);
				RaiseCreateComplete(createArgs);
			}
		}
		private void OnCreateFailure(Exception ex)
		{
			CreateArgs createArgs = CreateArgs;
			lock (StateLock)
			{
				_IsCreating = false;
				_HasCreated = false;
			}

			if (createArgs != null)
			{
				RaiseCreateFailure(createArgs, ex);
				RaiseCreateComplete(createArgs);
			}
		}
		
		/// <summary> 
		/// Accept an offer or answer. Each call to Initialize should be paired with a
		/// call to Create or Accept but not both.
		/// </summary>

		  
		public void Accept(AcceptArgs acceptArgs)
		{
			if (acceptArgs == null) { throw new Exception("acceptArgs cannot be null."); }
			
			if (RtpPortMin > RtpPortMax)
			{
				throw new Exception("RTPPortMin cannot be greater than RTPPortMax.");
			}

			if (SctpPortMin > SctpPortMax)
			{
				throw new Exception("SCTPPortMin cannot be greater than SCTPPortMax.");
			}

			if (!Initialized)
			{
				throw new Exception("Link must be initialized before an offer/answer can be accepted.");
			}

			OfferAnswer offerAnswer = acceptArgs.OfferAnswer;
			if (offerAnswer == null)
			{
				throw new Exception("An offer/answer must be present.");
			}

			try
			{
				lock (StateLock)
				{
					if (IsAccepting || HasAccepted)
					{
						Log.Warn("Accept can only be invoked once.");
						return;
					}

					AcceptArgs = acceptArgs;
					_IsAccepting = true;
					_HasAccepted = false;
					// ReachedPeer is set as soon as an accept starts, before AcceptInternal
					// reports whether it succeeded.
					_ReachedPeer = true;
				}

				LinkOfferAnswerArgs args = new LinkOfferAnswerArgs
				{
					Link = (Link)this,
					Conference = Conference,
					OfferAnswer = offerAnswer,
					DynamicProperties = DynamicProperties
				};

				// The remote-offer handlers run before _RemoteOfferAnswer is stored and before
				// AcceptInternal is called, so inside the handler RemoteOfferAnswer still holds
				// its earlier value.
				SingleAction<LinkOfferAnswerArgs> handlers = OnRemoteOfferAnswer;
				if (handlers != null)
				{
					try { handlers(args); }
					catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnRemoteOfferAnswer"); } }
				}

				_RemoteOfferAnswer = offerAnswer;
				if (Log.IsDebugEnabled)
				{
					LogOfferAnswer(offerAnswer, false);
				}

				AcceptInternal(acceptArgs, OnAcceptSuccess, OnAcceptFailure);
			}
			catch (Exception ex)
			{
				Log.Error("Could not accept offer/answer.", ex);
				RaiseAcceptFailure(acceptArgs, ex);
				RaiseAcceptComplete(acceptArgs);
			}
		}
		private void OnAcceptSuccess()
		{
			AcceptArgs acceptArgs = AcceptArgs;
			lock (StateLock)
			{
				_IsAccepting = false;
				_HasAccepted = true;
				
				// Mirrors the replay in OnCreateSuccess for the case where create finished first.
				// Each candidate is wrapped so that one failure does not stop the rest.
				if (HasCreated)
				{
					foreach (Candidate candidate in EarlyCandidates)
					{
						try { AddRemoteCandidateInternal(candidate); }
						catch (Exception ex) { Log.Error("Could not add early remote candidate.", ex); }
					}
				}
			}

			if (acceptArgs != null)
			{
				RaiseAcceptSuccess(acceptArgs);
				RaiseAcceptComplete(acceptArgs);
			}
		}
		private void OnAcceptFailure(Exception ex)
		{
			AcceptArgs acceptArgs = AcceptArgs;
			lock (StateLock)
			{
				_IsAccepting = false;
				_HasAccepted = false;
			}

			if (acceptArgs != null)
			{
				RaiseAcceptFailure(acceptArgs, ex);
				RaiseAcceptComplete(acceptArgs);
			}
		}
		
		/// <summary>
		/// Add a remote candidate sent by the peer.
		/// </summary>
		/// <param name="candidate">The candidate.</param>
		public void AddRemoteCandidate(Candidate candidate)
		{
			if (candidate == null) { throw new Exception("candidate cannot be null."); }
			
			LinkCandidateArgs args = new LinkCandidateArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Candidate = candidate,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkCandidateArgs> handlers = OnRemoteCandidate;
			if (handlers != null)
			{
				// A candidate is cached in AllRemoteCandidates only when an OnRemoteCandidate
				// handler is attached. With no handler it is still applied or buffered, but it
				// never appears in AllRemoteCandidates.
				CacheRemoteCandidate(candidate);

				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnRemoteCandidate"); } }

				if (Log.IsDebugEnabled)
				{
					LogCandidate(candidate, false);
				}
			}

			// Remote candidates are applied only after both HasCreated and HasAccepted are true.
			// Until then they are buffered in EarlyCandidates and replayed by whichever of
			// OnCreateSuccess or OnAcceptSuccess completes second.
			lock (StateLock)
			{
				if (!HasCreated || !HasAccepted)
				{
					EarlyCandidates.Add(candidate);
					return;
				}
			}

			AddRemoteCandidateInternal(candidate);
		}
		
		/// <summary>
		/// Close the link.
		/// </summary>      
		public void Close()
		{
			Close(new CloseArgs());
		}
		
		/// <summary>
		/// Close the link.
		/// </summary>
		
		  
		public void Close(CloseArgs closeArgs)
		{
			if (closeArgs == null) { throw new Exception("closeArgs cannot be null."); }
			
			try
			{
				// A null or empty reason is replaced so that CloseCompleteArgs always carries one.
				if (string.IsNullOrEmpty(closeArgs.Reason))
				{
					closeArgs.Reason = "Close invoked.";
				}

				lock (StateLock)
				{
					// Unlike Create and Accept, a second Close is an error. It is reported as an
					// exception to that call's OnComplete, and state is left untouched.
					if (IsClosing || HasClosed)
						throw new Exception("Close can only be invoked once.");

					CloseArgs = closeArgs;
					_IsClosing = true;
				}

				CloseInternal(closeArgs, OnCloseComplete);
			}
			catch (Exception ex)
			{
				RaiseCloseComplete(closeArgs, ex);
			}
		}
		private void OnCloseComplete(Exception ex)
		{
			CloseArgs closeArgs = CloseArgs;
			lock (StateLock)
			{
				_IsClosing = false;
				_HasClosed = true;
			}

			if (closeArgs != null)
			{
				RaiseCloseComplete(closeArgs, ex);
			}
		}
		
		/// <summary>
		/// Buffer an RTP packet to be sent later to the peer. Does nothing if the link is closed.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="format">The stream format.</param>
		/// <param name="packet">The RTP packet.</param>
		/// <returns>The number of outgoing bytes currently buffered.</returns>
		public int SendRTP(Stream stream, StreamFormat format, RTPPacket packet)
		{
			// -1 is returned both for a link that is not open and for any packet that is not sent,
			// so callers cannot tell "dropped" apart from "closed".
			if (!IsOpened || IsClosing || HasClosed)
			{
				return -1;
			}

			if (packet == null) { throw new Exception("Packet cannot be null."); } 

			if (stream != null)
			{
				int streamIndex = 0;
				foreach (Stream streamTo in Streams)
				{
					if (streamTo == stream) break;
					streamIndex++;
				}
				// The loop runs to the end without breaking only when no stream matches by
				// reference, so streamIndex equal to Streams.Length means the stream is unknown to
				// this link.
				if (streamIndex == Streams.Length)
				{
					Log.Warn("Could not send RTP. Unrecognized stream.");
					return -1;
				}

				Stream[] negotiatedStreams = _NegotiatedStreamsByMediaIndex;
				// Streams and the negotiated streams by media index are matched by position. If
				// there is none for this index, the packet is dropped and -1 is returned.
				if (negotiatedStreams != null && streamIndex < negotiatedStreams.Length)
				{
					Stream negotiatedStream = negotiatedStreams[streamIndex];
					if (negotiatedStream != null && format != null)
					{
						// The payload type sent is taken from the negotiated format that matches
						// the caller's format, not from the caller's format itself. When nothing
						// matches, -1 is returned and OnSendRTP is not raised.
						StreamFormat negotiatedFormat = format.GetMatchingNegotiatedFormat(negotiatedStream.Formats);

						if (negotiatedFormat != null)
						{
							int payloadType = negotiatedFormat.PayloadType;

							// The payload type must fit in 0 through 127; anything outside this
							// range throws instead of being sent.
							if (payloadType > 127)
							{
								throw new Exception("Payload types greater than 127 are not allowed.");
							}

							if (payloadType < 0)
							{
								throw new Exception("Payload types less than 0 are not allowed.");
							}

							// SendRTP rejects the payload type outright, without sending, if it
							// falls in 72 through 76. The thrown message says these values are
							// kept free to avoid conflicts with RTCP.
							if (payloadType >= 72 && payloadType <= 76)
							{
								throw new Exception("Payload types 72-76 are reserved for RTCP conflict avoidance.");
							}

							RaiseSendRTP(packet, stream, streamIndex, negotiatedStream, format);
							return SendRTPInternal(packet, payloadType, streamIndex);
						}
					}
				}
			}
			return -1;
		}
		
		/// <summary>
		/// Buffer an SCTP message to be sent later to the peer. Does nothing if the link is closed.
		/// </summary>
		/// <param name="sendArgs">The send SCTP args.</param>
		public void SendSCTP(SendSCTPArgs sendArgs)
		{
			try
			{
				if (!IsOpened || IsClosing || HasClosed)
				{
					throw new Exception("Link is not open.");
				}

				if (sendArgs.Message == null) { throw new Exception("Message cannot be null."); }
				if (sendArgs.Stream == null) { throw new Exception("Stream cannot be null."); } 

				int streamIndex = 0;
				foreach (Stream streamTo in Streams)
				{
					if (streamTo == sendArgs.Stream) break;
					streamIndex++;
				}
				if (streamIndex == Streams.Length)
				{
					Log.Warn("Could not send SCTP. Unrecognized stream.");
					return;
				}

				// The payload type is an unsigned 32-bit value, so it must lie in 0 through
				// 4294967295.
				if (sendArgs.Message.PayloadType > 4294967295) //(uint.MaxValue)
				{
					throw new Exception(string.Format("Payload types greater than {0} are not allowed.", ((long)4294967295).ToString()));
				}

				if (sendArgs.Message.PayloadType < 0)
				{
					throw new Exception("Payload types less than 0 are not allowed.");
				}
				
				// The stream is left null in the copy sent down, and the caller's args are stored
				// under SendSCTPArgsKey. This lets OnSendSCTPSuccess and OnSendSCTPFailure report
				// back on the caller's own args and callbacks.
				SendSCTPArgs newSendArgs = new SendSCTPArgs(null, sendArgs.ChannelIndex, sendArgs.Message);
				newSendArgs.OnSuccess = OnSendSCTPSuccess;
				newSendArgs.OnFailure = OnSendSCTPFailure;
				newSendArgs.SetDynamicValue(SendSCTPArgsKey, sendArgs);

				SendSCTPInternal(newSendArgs, streamIndex);
			}
			catch (Exception ex)
			{
				// Every failure, including a closed link, is reported through the caller's args
				// instead of being thrown. If sendArgs itself is null, the catch block throws
				// again.
				sendArgs.RaiseFailure(Conference, this, ex);
			}
		}
		private const string SendSCTPArgsKey = "fm.icelink.baselink.sendSCTPArgs";
		private void OnSendSCTPSuccess(SendSCTPSuccessArgs e)
		{
			SendSCTPArgs newSendArgs = e.GetDynamicValue(SendSCTPArgsKey) as SendSCTPArgs;
			newSendArgs.RaiseSuccess(Conference, this);
		}
		private void OnSendSCTPFailure(SendSCTPFailureArgs e)
		{
			SendSCTPArgs newSendArgs = e.GetDynamicValue(SendSCTPArgsKey) as SendSCTPArgs;
			newSendArgs.RaiseFailure(Conference, this, e.Exception);
		}
		
		/// <summary>
		/// Buffer an RTCP packet to be sent later to the peer. Does nothing if the link is closed.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="packet">The RTCP packet.</param>
		/// <returns>The number of outgoing bytes currently buffered.</returns>
		public int SendRTCP(Stream stream, RTCPPacket packet)
		{
			return SendRTCP(stream, new RTCPPacket[] { packet });
		}
		
		/// <summary>
		/// Buffer one or more RTCP packets to be sent later to the peer. Does nothing if the link is closed.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <param name="packets">The RTCP packets. All packets in a request must be contained in an array.</param>
		/// <returns>The number of outgoing bytes currently buffered.</returns>
		public int SendRTCP(Stream stream, RTCPPacket[] packets)
		{
			if (!IsOpened || IsClosing || HasClosed)
			{
				return -1;
			}

			if (packets == null) { throw new Exception("Packets cannot be null."); }

			if (stream != null)
			{
				int streamIndex = 0;
				foreach (Stream streamTo in Streams)
				{
					if (streamTo == stream) break;
					streamIndex++;
				}
				if (streamIndex == Streams.Length)
				{
					Log.Warn("Could not send RTCP. Unrecognized stream.");
					return -1;
				}

				return SendRTCPInternal(packets, streamIndex);
			}
			return -1;
		}
		
		private void RaiseCreateFailure(CreateArgs createArgs, Exception ex)
		{
			if (createArgs.OnFailure != null)
			{
				createArgs.OnFailure(new CreateFailureArgs()
				{
					Link = (Link)this, DynamicProperties = createArgs.DynamicProperties,
					Exception = ex
				});
			}
		}
		
		private void RaiseCreateSuccess(CreateArgs createArgs, OfferAnswer offerAnswer)
		{
			if (createArgs.OnSuccess != null)
			{
				createArgs.OnSuccess(new CreateSuccessArgs()
				{
					Link = (Link)this, DynamicProperties = createArgs.DynamicProperties,
					OfferAnswer = offerAnswer
				});
			}
		}

		private void RaiseCreateComplete(CreateArgs createArgs)
		{
			if (createArgs.OnComplete != null)
			{
				createArgs.OnComplete(new CreateCompleteArgs()
				{
					Link = (Link)this, DynamicProperties = createArgs.DynamicProperties
				});
			}
		}
		
		private void RaiseAcceptFailure(AcceptArgs acceptArgs, Exception ex)
		{
			if (acceptArgs.OnFailure != null)
			{
				acceptArgs.OnFailure(new AcceptFailureArgs()
				{
					Link = (Link)this, DynamicProperties = acceptArgs.DynamicProperties,
					OfferAnswer = acceptArgs.OfferAnswer,
					Exception = ex
				});
			}
		}
		
		private void RaiseAcceptSuccess(AcceptArgs acceptArgs)
		{
			if (acceptArgs.OnSuccess != null)
			{
				acceptArgs.OnSuccess(new AcceptSuccessArgs()
				{
					Link = (Link)this, DynamicProperties = acceptArgs.DynamicProperties,
					OfferAnswer = acceptArgs.OfferAnswer
				});
			}
		}
		
		private void RaiseAcceptComplete(AcceptArgs acceptArgs)
		{
			if (acceptArgs.OnComplete != null)
			{
				acceptArgs.OnComplete(new AcceptCompleteArgs()
				{
					Link = (Link)this, DynamicProperties = acceptArgs.DynamicProperties,
					OfferAnswer = acceptArgs.OfferAnswer
				});
			}
		}

		private void RaiseCloseComplete(CloseArgs closeArgs, Exception exception)
		{
			if (closeArgs.OnComplete != null)
			{
				closeArgs.OnComplete(new CloseCompleteArgs()
				{
					Link = (Link)this, DynamicProperties = closeArgs.DynamicProperties,
					Reason = closeArgs.Reason, Exception = exception
				});
			}
		}

		bool RaisedInit = false;
		internal bool RaiseInit(bool initiator)
		{
			lock (RaisedLock)
			{
				if (RaisedInit) { return false; }
				RaisedInit = true;
				// RaisedInit is set before this check, so once RaiseDown has run first, Init is
				// never raised, even on a later call.
				if (RaisedDown) { return false; }
			}
			
			lock (StateLock)
			{
				_IsOpening = true;
			}

			LinkInitArgs args = new LinkInitArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Initiator = initiator,
				DynamicProperties = DynamicProperties
			};

			int streamIndex = 0;
			// Each stream gets two indexes: its position among streams of the same type (typeIndex) and
			// its absolute position in Streams. Any type not listed in the switch gets 0 as its
			// type index.
			int appStreamIndex = 0, audioStreamIndex = 0, msgStreamIndex = 0, textStreamIndex = 0, videoStreamIndex = 0;
			foreach (Stream stream in Streams)
			{
				int typeIndex = 0;
				switch (stream.Type)
				{
					case StreamType.Application: typeIndex = appStreamIndex++; break;
					case StreamType.Audio: typeIndex = audioStreamIndex++; break;
					case StreamType.Message: typeIndex = msgStreamIndex++; break;
					case StreamType.Text: typeIndex = textStreamIndex++; break;
					case StreamType.Video: typeIndex = videoStreamIndex++; break;
				}

				stream.RaiseInit(args, typeIndex, streamIndex);
				streamIndex++;
			}

			SingleAction<LinkInitArgs> handlers = OnInit;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnInit"); } }
			}

			return true;
		}

		bool RaisedUp = false;
		internal bool RaiseUp()
		{
			lock (RaisedLock)
			{
				// Up is raised at most once per link. Later calls return false and change no
				// state.
				if (RaisedUp) { return false; }
				RaisedUp = true;
			}

			lock (StateLock)
			{
				_IsOpening = false;
				_IsOpened = true;
				_HasOpened = true;
			}

			LinkUpArgs args = new LinkUpArgs
			{
				Link = (Link)this,
				Conference = Conference,
				NegotiatedStreams = NegotiatedStreams,
				DynamicProperties = DynamicProperties
			};

			// WasUp stays true after a later Down, unlike IsOpened.
			_WasUp = true;

			int streamIndex = 0;
			int appStreamIndex = 0, audioStreamIndex = 0, msgStreamIndex = 0, textStreamIndex = 0, videoStreamIndex = 0;
			foreach (Stream stream in Streams)
			{
				int typeIndex = 0;
				switch (stream.Type)
				{
					case StreamType.Application: typeIndex = appStreamIndex++; break;
					case StreamType.Audio: typeIndex = audioStreamIndex++; break;
					case StreamType.Message: typeIndex = msgStreamIndex++; break;
					case StreamType.Text: typeIndex = textStreamIndex++; break;
					case StreamType.Video: typeIndex = videoStreamIndex++; break;
				}

				stream.RaiseUp(args, typeIndex, streamIndex);
				streamIndex++;
			}

			SingleAction<LinkUpArgs> handlers = OnUp;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnUp"); } }
			}

			return true;
		}

		internal void RaiseOfferAnswer(OfferAnswer offerAnswer)
		{
			_LocalOfferAnswer = offerAnswer;

			// ReachedServer becomes true once the local SDP contains a server-reflexive or relay
			// candidate. It is checked before suppression, so it still counts candidates that are
			// about to be removed from the SDP.
			bool localReachedPublic = offerAnswer.SdpMessage.IndexOf("typ srflx") > -1;
			bool localReachedRelay = offerAnswer.SdpMessage.IndexOf("typ relay") > -1;
			_ReachedServer = _ReachedServer || localReachedPublic || localReachedRelay;

			if (SuppressPrivateCandidates || SuppressPublicCandidates || SuppressRelayCandidates)
			{
				// Only "a=candidate" lines are filtered; every other line is kept in its original
				// order. Splitting on '\n' keeps any '\r', and Join restores the same separators.
				// A candidate line of a type other than host, srflx or relay is dropped whenever
				// any suppression flag is set.
				string[] lines = offerAnswer.SdpMessage.Split(new[]{ '\n' });

				List<string> lines2 = new List<string>();
				foreach (string line in lines)
				{
					if (line.StartsWith("a=candidate"))
					{
						bool offerIsPrivate = line.IndexOf("typ host") > -1;
						bool offerIsPublic = line.IndexOf("typ srflx") > -1;
						bool offerIsRelay = line.IndexOf("typ relay") > -1;
						if ((offerIsPrivate && !SuppressPrivateCandidates) || (offerIsPublic && !SuppressPublicCandidates) || (offerIsRelay && !SuppressRelayCandidates))
						{
							lines2.Add(line);
						}
					}
					else
					{
						lines2.Add(line);
					}
				}

				offerAnswer.SdpMessage = string.Join("\n", lines2.ToArray());
			}

			LinkOfferAnswerArgs args = new LinkOfferAnswerArgs
			{
				Link = (Link)this,
				Conference = Conference,
				OfferAnswer = offerAnswer,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkOfferAnswerArgs> handlers = OnOfferAnswer;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnOfferAnswer"); } }
			}

			if (Log.IsDebugEnabled)
			{
				LogOfferAnswer(offerAnswer, true);
			}
		}
		
		internal void RaiseCandidate(Candidate candidate)
		{
			CandidateType candidateType = candidate.Type;
			bool localIsPrivate = candidateType == CandidateType.Private;
			bool localIsPublic = candidateType == CandidateType.Public;
			bool localIsRelay = candidateType == CandidateType.Relay;
			// Set before the suppression check, so a suppressed public or relay candidate still
			// marks the server as reached.
			_ReachedServer = _ReachedServer || localIsPublic || localIsRelay;

			if ((localIsPrivate && !SuppressPrivateCandidates) || (localIsPublic && !SuppressPublicCandidates) || (localIsRelay && !SuppressRelayCandidates))
			{
				LinkCandidateArgs args = new LinkCandidateArgs
				{
					Link = (Link)this,
					Conference = Conference,
					Candidate = candidate,
					DynamicProperties = DynamicProperties
				};

				SingleAction<LinkCandidateArgs> handlers = OnCandidate;
				if (handlers != null)
				{
					// As on the remote side, a local candidate is cached only when an OnCandidate
					// handler is attached. Suppressed candidate types are neither cached nor
					// raised.
					CacheLocalCandidate(candidate);

					try { handlers(args); }
					catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnCandidate"); } }

					if (Log.IsDebugEnabled)
					{
						LogCandidate(candidate, true);
					}
				}
			}
		}

		bool RaisedDown = false;
		internal bool RaiseDown(Exception exception, string reason, bool timedOut, bool switchingRoles, bool deadStreamDetected, bool relayFailureDetected, bool newOfferReceived)
		{
			lock (RaisedLock)
			{
				if (RaisedDown) { return false; }
				RaisedDown = true;
				// Down is only reported after Init has been reported. If RaiseDown wins the race,
				// RaisedDown stays set, so a later RaiseInit also returns false and neither event
				// is raised for this link.
				if (!RaisedInit) { return false; }
			}

			lock (StateLock)
			{
				_IsOpening = false;
				// HasOpened is left set here, so it still records that the link opened at some
				// point.
				_IsOpened = false; 
			}

			LinkDownArgs args = new LinkDownArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Exception = exception,
				Reason = reason,
				TimedOut = timedOut,
				IsSwitchingRoles = switchingRoles,
				DeadStreamDetected = deadStreamDetected,
				RelayFailureDetected = relayFailureDetected,
				NewOfferReceived = newOfferReceived,
				DynamicProperties = DynamicProperties
			};

			int streamIndex = 0;
			int appStreamIndex = 0, audioStreamIndex = 0, msgStreamIndex = 0, textStreamIndex = 0, videoStreamIndex = 0;
			foreach (Stream stream in Streams)
			{
				int typeIndex = 0;
				switch (stream.Type)
				{
					case StreamType.Application: typeIndex = appStreamIndex++; break;
					case StreamType.Audio: typeIndex = audioStreamIndex++; break;
					case StreamType.Message: typeIndex = msgStreamIndex++; break;
					case StreamType.Text: typeIndex = textStreamIndex++; break;
					case StreamType.Video: typeIndex = videoStreamIndex++; break;
				}

				stream.RaiseDown(args, typeIndex, streamIndex);
				streamIndex++;
			}

			SingleAction<LinkDownArgs> handlers = OnDown;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnDown"); } }
			}

			return true;
		}
		
		internal void RaiseReceiveSCTP(SCTPMessage message, int channelIndex, Stream stream, int streamIndex, int mediaIndex, Stream negotiatedStream)
		{
			LinkReceiveSCTPArgs args = new LinkReceiveSCTPArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Message = message,
				ChannelIndex = channelIndex,
				Stream = stream,
				StreamIndex = streamIndex,
				MediaIndex = mediaIndex,
				NegotiatedStream = negotiatedStream,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkReceiveSCTPArgs> handlers = OnReceiveSCTP;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnReceiveSCTP"); } }
			}
		}
		
		internal void RaiseReceiveRTP(RTPPacket packet, Stream stream, int streamIndex, int mediaIndex, Stream negotiatedStream, StreamFormat streamFormat)
		{
			LinkReceiveRTPArgs args = new LinkReceiveRTPArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Packet = packet,
				Stream = stream,
				StreamIndex = streamIndex,
				MediaIndex = mediaIndex,
				NegotiatedStream = negotiatedStream,
				StreamFormat = streamFormat,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkReceiveRTPArgs> handlers = OnReceiveRTP;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnReceiveRTP"); } }
			}
		}
		
		internal void RaiseReceiveRTCP(RTCPPacket[] packets, Stream stream, int streamIndex, int mediaIndex, Stream negotiatedStream)
		{
			LinkReceiveRTCPArgs args = new LinkReceiveRTCPArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Packets = packets,
				Stream = stream,
				StreamIndex = streamIndex,
				MediaIndex = mediaIndex,
				NegotiatedStream = negotiatedStream,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkReceiveRTCPArgs> handlers = OnReceiveRTCP;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnReceiveRTCP"); } }
			}
		}
		
		internal void RaiseSendRTP(RTPPacket packet, Stream stream, int mediaIndex, Stream negotiatedStream, StreamFormat streamFormat)
		{
			SingleAction<LinkSendRTPArgs> handlers = OnSendRTP;
			if (handlers != null)
			{
				int streamIndex = mediaIndex;
				Stream[] streams = Streams;
				// Converts the absolute position in Streams into a per-type index by subtracting
				// every earlier stream of a different type. For example, with Streams = [Audio,
				// Video, Video] and mediaIndex 2, one earlier stream differs in type, so the
				// StreamIndex reported in the args is 1.
				for (int x = streamIndex, x2 = 0; x2 < x; x2++)
				{
					if (streams[x2].Type != stream.Type)
					{
						streamIndex--;
					}
				}
			
				LinkSendRTPArgs args = new LinkSendRTPArgs
				{
					Link = (Link)this,
					Conference = Conference,
					Packet = packet,
					Stream = stream,
					StreamIndex = streamIndex,
					MediaIndex = mediaIndex,
					NegotiatedStream = negotiatedStream,
					StreamFormat = streamFormat,
					DynamicProperties = DynamicProperties
				};

				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnSendRTP"); } }
			}
		}
		
		internal void RaiseSendRTCP(RTCPPacket[] packets, Stream stream, int streamIndex, int mediaIndex, Stream negotiatedStream)
		{
			LinkSendRTCPArgs args = new LinkSendRTCPArgs
			{
				Link = (Link)this,
				Conference = Conference,
				Packets = packets,
				Stream = stream,
				StreamIndex = streamIndex,
				MediaIndex = mediaIndex,
				NegotiatedStream = negotiatedStream,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkSendRTCPArgs> handlers = OnSendRTCP;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnSendRTCP"); } }
			}
		}
		
		internal string[] RaiseLocalAddresses(string[] localAddresses)
		{
			LinkLocalAddressesArgs args = new LinkLocalAddressesArgs(localAddresses)
			{
				Link = (Link)this,
				Conference = Conference,
				DynamicProperties = DynamicProperties
			};

			SingleAction<LinkLocalAddressesArgs> handlers = OnLocalAddresses;
			if (handlers != null)
			{
				try { handlers(args); }
				catch (Exception ex) { if (!RaiseUnhandledException(ex)) { AsyncException.AsyncThrow(ex, "Link -> OnLocalAddresses"); } }
			}

			// Handlers may replace the addresses in args, and the caller uses whatever list is
			// returned.
			return args.LocalAddresses;
		}
		
		internal bool RaiseUnhandledException(Exception exception)
		{
			SingleAction<UnhandledExceptionArgs> handlers = OnUnhandledException;
			if (handlers != null)
			{
				UnhandledExceptionArgs args = new UnhandledExceptionArgs
				{
					Exception = exception
				};

				try { handlers(args); }
				catch (Exception ex) { AsyncException.AsyncThrow(ex, "Link -> OnUnhandledException"); }
				// True only when a handler sets Handled. Callers then skip rethrowing the original
				// exception asynchronously.
				return args.Handled;
			}
			return false;
		}

		private void LogOfferAnswer(OfferAnswer offerAnswer, bool local)
		{
			string sdp = offerAnswer.SdpMessage;
			// Trailing newlines are stripped so the debug log does not end with blank lines. An
			// SDP string that is null would throw here.
			while (sdp.EndsWith("\n"))
			{
				sdp = sdp.Substring(0, sdp.Length - 1);
			}
			Log.DebugFormat("{0} SDP {1}:{2}{3}", local ? "Local" : "Remote", offerAnswer.IsOffer ? "offer" : "answer", "\n", sdp);
		}

		private void LogCandidate(Candidate candidate, bool local)
		{
			string candidateType = string.Empty;
			if (candidate.Type == CandidateType.Private)
			{
				candidateType = " (private)";
			}
			else if (candidate.Type == CandidateType.Relay)
			{
				candidateType = " (relay)";
			}
			else
			{
				// Any type other than Private or Relay is logged as public.
				candidateType = " (public)";
			}

			string streamIndex = string.Empty;
			if (candidate.SdpMediaIndex.HasValue)
			{
				streamIndex = " " + candidate.SdpMediaIndex.Value.ToString();
			}

			string sdp = candidate.SdpCandidateAttribute;
			while (sdp.EndsWith("\n"))
			{
				sdp = sdp.Substring(0, sdp.Length - 1);
			}
			Log.DebugFormat("{0} SDP candidate{1} for stream{2}: {3}", local ? "Local" : "Remote", candidateType, streamIndex, sdp);
		}
		
		internal abstract void InitializeInternal(SingleAction<Link> complete);

		internal abstract void CreateInternal(CreateArgs createArgs, SingleAction<OfferAnswer> success, SingleAction<Exception> failure);

		internal abstract void AcceptInternal(AcceptArgs acceptArgs, EmptyAction success, SingleAction<Exception> failure);

		internal abstract void AddRemoteCandidateInternal(Candidate candidate);

		internal abstract void CloseInternal(CloseArgs closeArgs, SingleAction<Exception> complete);

		internal abstract int SendRTPInternal(RTPPacket packet, int payloadType, int mediaIndex);

		internal abstract void SendSCTPInternal(SendSCTPArgs sendArgs, int mediaIndex);

		internal abstract int SendRTCPInternal(RTCPPacket[] packets, int mediaIndex);
	}
}
