/*
 * Runs ICE for one media component. It pairs local candidates from a Gatherer with signalled or
 * learned remote candidates, paces connectivity checks, answers incoming STUN binding requests and
 * evaluates the responses to its own checks. It then makes the highest-priority nominated valid
 * pair the active path used by Send and credited by incoming data. Start wires the gatherer's
 * events and must run before pairs can be built; Stop undoes that wiring and clears every list.
 * All mutable state is guarded by one lock object supplied by the owner and shared with the RTCP
 * transport, and pair callbacks and scheduled items re-enter that lock. Pair state changes drive
 * the transport's State; Disconnected arms a dead-stream timer that ends in Failed.
 */
namespace VALMEBEX.IceLink.Ice
{
	internal class Transport : VALMEBEX.IceLink.Transport
	{
		private Component _Component;
		private Gatherer _Gatherer;
		private IceParameters _RemoteParameters;
		/// <summary>
		/// Remote candidates, both those signalled through AddRemoteCandidate and peer-reflexive
		/// ones learned from incoming STUN requests; the list synchronizes on the shared lock
		/// object.
		/// </summary>
		private readonly CandidateSynchronizedList _RemoteCandidates;
		/// <summary>
		/// Taken from the gatherer in Start; every candidate pair is built with it, and successful
		/// or failed responses remove their transaction from it.
		/// </summary>
		private TransactionManager _TransactionManager;
		private readonly Scheduler _Scheduler;
		/// <summary>
		/// Recurring item that starts one waiting check per run; it suspends itself when the check
		/// list has no waiting pair and is resumed when a pair enters Waiting.
		/// </summary>
		private readonly ScheduledItem _CandidatePairCheckSI;
		private CandidatePair _ActiveCandidatePair;
		/// <summary>
		/// Random value supplied by Start and compared with the peer's value in VerifyIceRole to
		/// settle which side is controlling.
		/// </summary>
		private long _TieBreaker;
		/// <summary>
		/// Pairs that are waiting for or undergoing checks, including pairs held back until relay
		/// permissions exist.
		/// </summary>
		private readonly CheckList _CheckList;
		/// <summary>
		/// Pairs proven by a successful check, kept ordered so the highest-priority nominated pair
		/// can be read directly.
		/// </summary>
		private readonly ValidList _ValidList;
		private Transport _RtcpTransport;
		/// <summary>
		/// Supplied by the owner rather than created here, so this transport, its RTCP transport
		/// and the candidate lists all serialize on the same monitor.
		/// </summary>
		private readonly object _Lock;
		private readonly string _ConnectionId;
		/// <summary>
		/// Dead-stream timer armed when State becomes Disconnected; cancelled on Connected, Closed,
		/// Failed or Stop.
		/// </summary>
		private ScheduledItem _TransitionToFailedStateSI;
		/// <summary>
		/// Stopwatch ticks of the last state change; only used to log how long Checking took before
		/// Connected.
		/// </summary>
		private long _LastStateChangeSystemTimestamp;
		/// <summary>
		/// Only consulted when UseIce is false; it is paired directly with the gatherer's default
		/// local candidate.
		/// </summary>
		private Candidate _SingleRemoteCandidateForIceBypass;
		/// <summary>
		/// Volatile so the scheduler thread sees Stop clearing it even between keep-alive runs.
		/// </summary>
		private volatile bool _KeepAliveActive;
		private ScheduledItem _KeepAliveScheduledItem;

		public string Id
		{
			get;
			private set;
		}

		public Component Component
		{
			get
			{
				return _Component;
			}
		}

		public Gatherer Gatherer
		{
			get
			{
				return _Gatherer;
			}
		}

		public IceParameters RemoteParameters
		{
			get
			{
				return _RemoteParameters;
			}
		}

		public IceRole Role
		{
			get
			{
				lock (_Lock)
				{
					return _Role;
				}
			}
			// Pair priority depends on which side is controlling, so a role change rewrites the
			// role and recomputes priority on every pair in the check list; setting the same role
			// does nothing.
			private set
			{
				lock (_Lock)
				{
					if (value != _Role)
					{
						_Role = value;
						foreach (CandidatePair pair in _CheckList.CandidatePairs)
						{
							pair.LocalRole = _Role;
							pair.AssignPriority(_Role);
						}
					}
				}
			}
		}

		public Candidate[] RemoteCandidates
		{
			get
			{
				return _RemoteCandidates.Values;
			}
		}

		internal TransportOptions Options
		{
			get;
			set;
		}

		public int LastRoundTripTime
		{
			get
			{
				// Returns -1 when no pair is active; the round-trip values come from the active
				// pair's checks and keep-alives.
				CandidatePair pair = ActiveCandidatePair;
				if (pair != null)
				{
					return pair.LastRoundTripTime;
				}
				return -1;
			}
		}

		public int SmoothedRoundTripTime
		{
			get
			{
				CandidatePair pair = ActiveCandidatePair;
				if (pair != null)
				{
					return pair.SmoothedRoundTripTime;
				}
				return -1;
			}
		}

		public int LastRelayServerRoundTripTime
		{
			get
			{
				CandidatePair pair = ActiveCandidatePair;
				// Relay-server timing exists only when the active pair's local side is a relayed
				// candidate; any other case yields -1.
				if (pair != null && pair.Local.Type == CandidateType.Relayed)
				{
					return ((LocalRelayedCandidate)pair.Local).LastRelayServerRoundTripTime;
				}
				return -1;
			}
		}

		public int SmoothedRelayServerRoundTripTime
		{
			get
			{
				CandidatePair pair = ActiveCandidatePair;
				if (pair != null && pair.Local.Type == CandidateType.Relayed)
				{
					return ((LocalRelayedCandidate)pair.Local).SmoothedRelayServerRoundTripTime;
				}
				return -1;
			}
		}

		public override int RoundTripTime
		{
			get
			{
				// The base transport's single round-trip value is the smoothed one, so it is also
				// -1 until a pair is active.
				return SmoothedRoundTripTime;
			}
		}

		internal CandidatePair ActiveCandidatePair
		{
			get
			{
				return _ActiveCandidatePair;
			}
			private set
			{
				DoSetActiveCandidatePair(value);
			}
		}

		/// <summary>
		/// Makes value the active pair and returns false only when ICE is in use and the pair or
		/// its relay allocation is closed, closing or failed. A null value clears the active pair
		/// and drops State to Disconnected. Setting a pair equal to the current one changes nothing
		/// but still returns true and still re-evaluates which idle pairs to stop.
		/// </summary>
		private bool DoSetActiveCandidatePair(CandidatePair value)
		{
			bool changed = false;
			lock (_Lock)
			{
				if (value == null)
				{
					if (_ActiveCandidatePair != null)
					{
						_ActiveCandidatePair = null;
						State = TransportState.Disconnected;
					}
				}
				else
				{
					// A pair scheduled to be stopped because a better pair was active must not be
					// stopped once it becomes active itself, so its pending stop item is cancelled
					// first.
					ScheduledItem stopItem = value.StopCandidatePair;
					if (stopItem != null)
					{
						_Scheduler.Remove(stopItem);
						value.StopCandidatePair = null;
					}
					// Without ICE the bypass pair never ran checks, so its state and relay state
					// are not used to reject it.
					if (UseIce)
					{
						if (value.State == CandidatePairState.Closed || value.State == CandidatePairState.Failed)
						{
							return false;
						}
						if (value.Local.Type == CandidateType.Relayed)
						{
							LocalRelayedCandidate relayedCandidate = (LocalRelayedCandidate)value.Local;
							if (relayedCandidate.RelayState == LocalRelayedCandidateState.Closed || relayedCandidate.RelayState == LocalRelayedCandidateState.Closing || relayedCandidate.RelayState == LocalRelayedCandidateState.Failed)
							{
								return false;
							}
						}
					}
					if (_ActiveCandidatePair == null || !_ActiveCandidatePair.Equals(value))
					{
						_ActiveCandidatePair = value;
						changed = true;
						_log.Debug(string.Format("Setting new active candidate pair for ICE transport {1}: {0}", _ActiveCandidatePair.ToString(), Id));
						// Only a Disconnected transport is promoted here; from Checking, the state
						// handler called below raises Connected instead.
						if (value.State == CandidatePairState.Succeeded && State == TransportState.Disconnected)
						{
							State = TransportState.Connected;
						}
					}
				}
				// Handlers run inside the lock, then the new pair's state is fed through the
				// normal state handler so the transport state matches it.
				if (changed)
				{
					Action2<Transport, CandidatePair> handler = OnActiveCandidatePairChange;
					if (handler != null)
					{
						handler(this, value);
					}
					ProcessCandidatePairStateChange(_ActiveCandidatePair);
				}
				// Runs on every call, so lower-priority valid pairs are stopped or scheduled for
				// stopping whenever the active pair is re-evaluated.
				StopNonActivePairs();
			}
			return true;
		}

		internal void VerifyConnectivity()
		{
			// Pairs are copied under the lock and verified outside it, so a pair's verification
			// callbacks cannot modify the cache while it is being enumerated.
			System.Collections.Generic.List<CandidatePair> pairs = new System.Collections.Generic.List<CandidatePair>();
			lock (_Lock)
			{
				pairs.AddRange(_CandidatePairCache.Values);
			}
			foreach (CandidatePair pair in pairs)
			{
				pair.VerifyConnectivity();
			}
		}

		public Candidate[] LocalCandidates
		{
			get
			{
				lock (_Lock)
				{
					// Returns a copy, so callers can enumerate it without holding the lock.
					return _LocalCandidates.ToArray();
				}
			}
		}

		public event VALMEBEX.IceLink.Action2<VALMEBEX.IceLink.Ice.Transport, VALMEBEX.IceLink.Ice.CandidatePair> OnActiveCandidatePairChange;
		public override event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.DataBuffer> OnReceive;

		/// <summary>
		/// Field initializers run before the constructor body, so _Role is already Controlling when
		/// the constructor assigns it and that assignment is a no-op.
		/// </summary>
		private IceRole _Role = IceRole.Controlling;
		private readonly System.Collections.Generic.List<Candidate> _LocalCandidates = new System.Collections.Generic.List<Candidate>();
		private readonly System.Collections.Generic.List<DataBuffer> _SendQueue = new System.Collections.Generic.List<DataBuffer>();
		/// <summary>
		/// Keyed by pair Id; DoProcessStunResponse resolves each response's pair through this map,
		/// and stats and dead-end logging enumerate it. A second pair with the same Id overwrites
		/// the first.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<string, CandidatePair> _CandidatePairCache = new System.Collections.Generic.Dictionary<string, CandidatePair>();
		private TransportState _State = TransportState.New;
		private bool _ActiveIceKeepAliveEnabled = true;
		private IcePolicy _IcePolicy = VALMEBEX.IceLink.IcePolicy.Negotiated;
		private bool _UseIce = true;
		/// <summary>
		/// Atomic counters let Send and the receive path update totals without taking the lock;
		/// UpdateStats reads them.
		/// </summary>
		private readonly AtomicLong BytesSent = new AtomicLong();
		private readonly AtomicLong BytesReceived = new AtomicLong();

		public Transport(object lockObject, string connectionId, Scheduler scheduler, TransportOptions options)
		{
			Id = Utility.GenerateId();
			// Recurring item with ScheduledItem arguments 0 and 20 that starts one connectivity
			// check per run through CheckCandidatePair.
			_CandidatePairCheckSI = new ScheduledItem(new Action1<ScheduledItem>(CheckCandidatePair), 0, 20, ScheduledItem.Unset, ScheduledItem.Unset);
			// _UseIce defaults to true, so the pacer starts suspended; it is resumed when a pair
			// becomes Waiting, or by the UseIce setter when ICE is later turned off.
			_CandidatePairCheckSI.Suspended = UseIce;
			_Lock = lockObject;
			_ConnectionId = connectionId;
			_CheckList = new CheckList(_Lock);
			_ValidList = new ValidList(_Lock);
			_RemoteCandidates = new CandidateSynchronizedList(lockObject);
			_Scheduler = scheduler;
			_Component = VALMEBEX.IceLink.Ice.Component.Rtp;
			_Gatherer = null;
			_RemoteParameters = null;
			Role = IceRole.Controlling;
			_ActiveCandidatePair = null;
			Options = options;
		}

		/// <summary>
		/// Returns null if an RTCP transport already exists, this transport is Closed, or this
		/// transport is itself the RTCP one, so at most one RTCP child exists per RTP transport.
		/// The child shares lock, connection id, scheduler and options, and copies the ICE policy
		/// and keep-alive settings; it is not started here.
		/// </summary>
		public Transport CreateRtcpTransport()
		{
			lock (_Lock)
			{
				if (_RtcpTransport != null || State == TransportState.Closed || _Component == VALMEBEX.IceLink.Ice.Component.Rtcp)
				{
					return null;
				}
				_RtcpTransport = new Transport(_Lock, _ConnectionId, _Scheduler, Options)
				{
					_Component = VALMEBEX.IceLink.Ice.Component.Rtcp,
					IcePolicy = this.IcePolicy,
					UseIce = UseIce,
					ActiveIceKeepAliveEnabled = ActiveIceKeepAliveEnabled
				};
				return _RtcpTransport;
			}
		}

		public void RemoveRtcpTransport()
		{
			lock (_Lock)
			{
				// Only drops the reference; the RTCP transport is neither stopped nor closed by
				// this call.
				_RtcpTransport = null;
			}
		}

		public bool ClosingShouldNotTriggerGlobalNonGracefulShutdown
		{
			get;
			set;
		}
		public event VALMEBEX.IceLink.Action1<VALMEBEX.IceLink.Ice.Transport> OnStateChange;

		public override bool IsClosed
		{
			get
			{
				return State == TransportState.Closed;
			}
		}

		public TransportState State
		{
			get
			{
				return _State;
			}
			// Applies a state transition under the lock, logs it, raises OnStateChange and manages
			// the dead-stream timer. Once Closed, every change through this setter is ignored;
			// Start writes _State directly to leave Closed. Connected is refused while no pair is
			// active.
			private set
			{
				lock (_Lock)
				{
					if (_State == value)
					{
						return;
					}
					bool ignore = false;
					Scheduler scheduler = _Scheduler;
					if (_State == TransportState.Closed)
					{
						ignore = true;
					}
					else if (value == TransportState.Connected)
					{
						// Reaching Connected cancels any dead-stream timer even when the change is
						// then refused for lack of an active pair.
						if (scheduler != null)
						{
							scheduler.Remove(_TransitionToFailedStateSI);
						}
						if (_ActiveCandidatePair == null)
						{
							ignore = true;
						}
					}
					else if (value == TransportState.Closed || value == TransportState.Failed)
					{
						if (scheduler != null)
						{
							scheduler.Remove(_TransitionToFailedStateSI);
						}
					}
					if (ignore)
					{
						return;
					}
					if (Log.IsDebugEnabled)
					{
						if (_State == TransportState.Checking && value == TransportState.Connected)
						{
							int elapsedMilliseconds = (int)((ManagedStopwatch.GetTimestamp() - _LastStateChangeSystemTimestamp) / Constants.TicksPerMillisecond);
							Log.Debug(string.Format("ICE transport {0} took {1}ms to find a successful candidate pair for connection {2}.", Id, elapsedMilliseconds.ToString(), _ConnectionId));
						}
						if (_State == TransportState.Failed && this.Error != null)
						{
							Log.Debug(string.Format("Setting ICE transport {0} state to {1} for connection {2}. ({3})", Id, value.ToString().ToLower(), _ConnectionId, this.Error.Code.ToString()), this.Error.Exception);
						}
						else
						{
							Log.Debug(string.Format("Setting ICE transport {0} state to {1} for connection {2}.", Id, value.ToString().ToLower(), _ConnectionId));
						}
					}
					_State = value;
					_LastStateChangeSystemTimestamp = ManagedStopwatch.GetTimestamp();
					// Queued buffers are replayed through Send as soon as Connected is reached,
					// before state-change handlers run.
					if (_State == TransportState.Connected && _SendQueue.Count > 0)
					{
						foreach (DataBuffer buffer in _SendQueue)
						{
							Send(buffer);
						}
						_SendQueue.Clear();
					}
					RaiseStateChange();
					if (value == TransportState.Disconnected && scheduler != null)
					{
						// A missing Options or a negative DeadStreamTimeout gives 0, e.g.
						// DeadStreamTimeout -1 arms the timer with 0 and 3000 arms it with 3000.
						int timeout = Options == null ? 0 : (Options.DeadStreamTimeout < 0 ? 0 : Options.DeadStreamTimeout);
						_TransitionToFailedStateSI = new ScheduledItem(new Action1<ScheduledItem>(TransitionToFailedStateOnDeadStreamTimeout), timeout, timeout, ScheduledItem.Unset, 1);
						scheduler.Add(_TransitionToFailedStateSI);
					}
					// On Failed, every cached pair and its state is logged to show why checks gave
					// up, or a note that no pairs existed.
					if (value == TransportState.Failed)
					{
						if (_CandidatePairCache.Count > 0)
						{
							_log.Debug(string.Format("ICE transport {0}: State of connectivity checks on candidate pairs:", Id));
							foreach (CandidatePair pair in _CandidatePairCache.Values)
							{
								_log.Debug(string.Format("ICE transport {0}: {1} - {2}", Id, pair.ToString(), pair.State.ToString()));
							}
						}
						else
						{
							_log.Debug(string.Format("ICE transport {0}: Connectivity checks could not be conducted - there were no candidate pairs.", Id));
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes its own item first so the timer cannot fire again, then fails the transport with
		/// ConnectionDeadStream only if it is still Disconnected; recovering to Connected in the
		/// meantime makes this a no-op.
		/// </summary>
		private void TransitionToFailedStateOnDeadStreamTimeout(ScheduledItem item)
		{
			Scheduler scheduler = _Scheduler;
			if (scheduler != null)
			{
				scheduler.Remove(item);
			}
			lock (_Lock)
			{
				if (State == TransportState.Disconnected)
				{
					this.Error = new Error(ErrorCode.ConnectionDeadStream, new System.Exception("Dead stream detected."));
					State = TransportState.Failed;
				}
			}
		}

		public VALMEBEX.IceLink.Error Error
		{
			get;
			private set;
		}

		internal bool ActiveIceKeepAliveEnabled
		{
			get
			{
				return _ActiveIceKeepAliveEnabled;
			}
			set
			{
				_ActiveIceKeepAliveEnabled = value;
			}
		}

		/// <summary>
		/// Binds the transport to a gatherer and the remote ICE parameters and begins checking. It
		/// returns false unless State is New or Closed, or if the gatherer's component differs; a
		/// closed gatherer throws. It pairs all candidates the gatherer already has, later ones
		/// arriving through OnLocalCandidate.
		/// </summary>
		public bool Start(Gatherer gatherer, IceParameters remoteParameters, IceRole role, long tieBreaker)
		{
			lock (_Lock)
			{
				if (State != TransportState.New && State != TransportState.Closed)
				{
					return false;
				}
				if (gatherer.State == IceGatheringState.Closed)
				{
					throw new System.Exception("Cannot start ICE transport: supplied gatherer is in an invalid state.");
				}
				if (gatherer.Component != this.Component)
				{
					_log.Error("Components do not match.");
					return false;
				}
				_Scheduler.Add(_CandidatePairCheckSI);
				// Must be set before any pair is created, because every pair built from here on is
				// given this transaction manager.
				_TransactionManager = gatherer.TransactionManager;
				if (_State == TransportState.Closed)
				{
					// The State setter ignores changes out of Closed, so a restart first resets
					// the field directly to let the transition to Checking through.
					_State = TransportState.New;
				}
				State = TransportState.Checking;
				_Gatherer = gatherer;
				_RemoteParameters = remoteParameters;
				Role = role;
				_TieBreaker = tieBreaker;
				// Removing before adding keeps a restarted transport from being subscribed twice
				// to the same gatherer events.
				_Gatherer.OnLocalCandidate -= new Action2<Gatherer, Candidate>(ProcessLocalCandidate);
				_Gatherer.OnLocalCandidate += new Action2<Gatherer, Candidate>(ProcessLocalCandidate);
				_Gatherer.OnIncomingApplicationData -= new Action3<DataBuffer, Candidate, TransportAddress>(ProcessIncomingApplicationData);
				_Gatherer.OnIncomingApplicationData += new Action3<DataBuffer, Candidate, TransportAddress>(ProcessIncomingApplicationData);
				// Plain assignment, not an event: only one transport at a time receives this
				// gatherer's STUN requests.
				_Gatherer.OnStunRequest = new Action3<VALMEBEX.IceLink.Stun.Message, Candidate, TransportAddress>(ProcessStunRequest);
				foreach (Candidate localCandidate in _Gatherer.LocalCandidates)
				{
					AddLocalCandidate(localCandidate);
				}
				// Active keep-alives run only under ICE; the item sends them on every valid pair
				// at KeepAliveInterval.
				if (UseIce && ActiveIceKeepAliveEnabled)
				{
					_KeepAliveActive = true;
					_KeepAliveScheduledItem = CreateKeepAliveScheduledItem();
					_Scheduler.Add(_KeepAliveScheduledItem);
				}
				// ICE bypass: if a remote candidate was supplied before Start, it is paired with
				// the default local candidate now. A relayed local candidate becomes active only
				// after its relay permissions are obtained; any other becomes active at once.
				if (!UseIce && ActiveCandidatePair == null && SingleRemoteCandidateForIceBypass != null)
				{
					Candidate defaultLocalCandidate = gatherer.DefaultLocalCandidate;
					if (defaultLocalCandidate != null)
					{
						CandidatePair pair = new CandidatePair(_Lock, defaultLocalCandidate, _SingleRemoteCandidateForIceBypass, this.Gatherer.LocalParameters, RemoteParameters, Role, _TieBreaker, this.Component, _TransactionManager, UseIce)
						{
							OnStunResponse = new Action1<SendRequestSuccessArgs>(ProcessStunResponse),
							OnStateChange = new Action1<CandidatePair>(ProcessCandidatePairStateChange)
						};
						AddCandidatePairToCache(pair);
						pair.BypassConnectivityChecks();
						if (defaultLocalCandidate.Type == CandidateType.Relayed)
						{
							pair.OnOriginalRelayPermissionsObtained = new Action1<CandidatePair>(ProcessGotOriginalRelayPermissionsNonIceCP);
							pair.StartPermissionRequests();
						}
						else
						{
							DoSetActiveCandidatePair(pair);
						}
					}
				}
				return true;
			}
		}

		private void ProcessGotOriginalRelayPermissionsNonIceCP(CandidatePair pair)
		{
			DoSetActiveCandidatePair(pair);
		}

		/// <summary>
		/// Maps a pair's new state onto the transport's State and active pair. The unlocked early
		/// return avoids taking the lock for idle or closed transports, and the check is repeated
		/// under the lock because State can change in between.
		/// </summary>
		private void ProcessCandidatePairStateChange(CandidatePair pair)
		{
			if (State == TransportState.New || State == TransportState.Closed)
			{
				return;
			}
			lock (_Lock)
			{
				if (State == TransportState.New || State == TransportState.Closed || pair == null)
				{
					return;
				}
				CandidatePairState pairState = pair.State;
				if (pairState == CandidatePairState.Succeeded)
				{
					// Without ICE the active pair is set directly by the bypass path, so only ICE
					// re-runs nomination.
					if (UseIce)
					{
						UpdateActivePair();
					}
					if ((State == TransportState.Checking || State == TransportState.Disconnected) && ActiveCandidatePair != null)
					{
						State = TransportState.Connected;
					}
				}
				else if (pairState == CandidatePairState.InProgress)
				{
					// A pair entering checks keeps the transport Connected if some pair already
					// succeeded; otherwise it reports Checking.
					if (_CheckList.AtLeastOneCandidatePairSucceeded)
					{
						State = TransportState.Connected;
					}
					else
					{
						State = TransportState.Checking;
					}
				}
				else if (pairState == CandidatePairState.Failed)
				{
					// Losing the active pair forces a new choice; when every check is done and
					// none succeeded the transport becomes Disconnected, which in turn arms the
					// dead-stream timer.
					if (object.ReferenceEquals(ActiveCandidatePair, pair))
					{
						UpdateActivePair();
					}
					if (_CheckList.ConnectivityChecksCompletedAndNoneSucceeded)
					{
						State = TransportState.Disconnected;
					}
				}
				else if (pairState == CandidatePairState.ConnectivityLost)
				{
					CandidatePair activePair = ActiveCandidatePair;
					// A lost pair is replaced only if no pair is active or it is the active pair;
					// without ICE, RTCP transports skip the update on lost connectivity.
					if (activePair == null || (pair.Equals(activePair) && (UseIce || this.Component == VALMEBEX.IceLink.Ice.Component.Rtp)))
					{
						UpdateActivePair();
					}
				}
				else if (pairState == CandidatePairState.Closed)
				{
					// A closed pair always triggers re-selection, and if checks are complete with
					// no success the transport fails outright instead of waiting for the
					// dead-stream timer.
					UpdateActivePair();
					if (_CheckList.ConnectivityChecksCompletedAndNoneSucceeded)
					{
						State = TransportState.Failed;
					}
				}
				else if (pairState == CandidatePairState.Waiting && UseIce)
				{
					// A newly waiting pair wakes the pacer so CheckCandidatePair starts its check
					// on the next run.
					_CandidatePairCheckSI.Suspended = false;
					if (_CheckList.AtLeastOneCandidatePairSucceeded)
					{
						State = TransportState.Connected;
					}
					else
					{
						State = TransportState.Checking;
					}
				}
			}
		}

		/// <summary>
		/// Tears the transport down and returns true from New, Checking, Connected, Disconnected or
		/// Failed; otherwise it returns false. A Failed transport keeps that state instead of
		/// becoming Closed, and Start refuses Failed, so it cannot be restarted.
		/// </summary>
		public bool Stop()
		{
			lock (_Lock)
			{
				if (State != TransportState.New && State != TransportState.Checking && State != TransportState.Failed && State != TransportState.Connected && State != TransportState.Disconnected)
				{
					return false;
				}
				RemoveRtcpTransport();
				if (_TransactionManager != null)
				{
					_TransactionManager.Remove(this);
				}
				// Cleared before the keep-alive item is removed, so a run already in progress
				// sends nothing.
				_KeepAliveActive = false;
				_Scheduler.Remove(_KeepAliveScheduledItem);
				_Scheduler.Remove(_CandidatePairCheckSI);
				_Scheduler.Remove(_TransitionToFailedStateSI);
				_SendQueue.Clear();
				_LocalCandidates.Clear();
				_RemoteCandidates.Clear();
				_ValidList.Clear();
				_CheckList.Clear();
				_CandidatePairCache.Clear();
				if (State != TransportState.Failed)
				{
					State = TransportState.Closed;
				}
				Gatherer gatherer = _Gatherer;
				if (gatherer != null)
				{
					gatherer.OnIncomingApplicationData -= new Action3<DataBuffer, Candidate, TransportAddress>(ProcessIncomingApplicationData);
					gatherer.OnLocalCandidate -= new Action2<Gatherer, Candidate>(ProcessLocalCandidate);
					_Gatherer = null;
				}
				_RemoteParameters = null;
				return true;
			}
		}

		/// <summary>
		/// Handles application data the gatherer received. Data counts only while Connected or
		/// Disconnected; otherwise it is dropped without raising OnReceive. Receipt is credited to
		/// the matching pair, valid list first, which feeds that pair's liveness tracking.
		/// </summary>
		private void ProcessIncomingApplicationData(DataBuffer data, Candidate localCandidate, TransportAddress remoteAddress)
		{
			bool raise = false;
			if (State == TransportState.Connected || State == TransportState.Disconnected)
			{
				raise = true;
				Candidate remoteCandidate = FindMatchingRemoteCandidate(remoteAddress.IPAddress, remoteAddress.Port);
				if (remoteCandidate != null)
				{
					CandidatePair pair = _ValidList.FindMatchingCandidatePair(localCandidate, remoteCandidate);
					if (pair == null)
					{
						pair = _CheckList.FindMatchingCandidatePair(localCandidate, remoteCandidate);
					}
					if (pair != null)
					{
						pair.NotifyDataReceived(data);
					}
				}
				else if (!UseIce)
				{
					// Without ICE the sender's address may not match the signalled candidate, so
					// unmatched data is credited to the active pair.
					CandidatePair activePair = ActiveCandidatePair;
					if (activePair != null)
					{
						activePair.NotifyDataReceived(data);
					}
				}
				BytesReceived.Add(data.Length);
			}
			if (raise)
			{
				Action1<DataBuffer> handler = OnReceive;
				if (handler != null)
				{
					handler(data);
				}
			}
		}

		private void RaiseStateChange()
		{
			Action1<Transport> handler = OnStateChange;
			if (handler != null)
			{
				handler(this);
			}
		}

		/// <summary>
		/// Sends only on the active pair; with no active pair the buffer is dropped. A send
		/// exception is not rethrown but stored in Error as IceSendError, and the bytes are counted
		/// before the attempt.
		/// </summary>
		public override void Send(DataBuffer buffer)
		{
			CandidatePair pair = ActiveCandidatePair;
			if (pair != null)
			{
				try
				{
					BytesSent.Add(buffer.Length);
					pair.Send(buffer);
				}
				catch (System.Exception ex)
				{
					this.Error = new Error(ErrorCode.IceSendError, ex);
				}
			}
		}

		internal IcePolicy IcePolicy
		{
			get
			{
				return _IcePolicy;
			}
			set
			{
				// Disabled forces ICE off and Required forces it on; Negotiated leaves UseIce as
				// it was.
				if (_IcePolicy != value)
				{
					_IcePolicy = value;
					if (_IcePolicy == VALMEBEX.IceLink.IcePolicy.Disabled)
					{
						UseIce = false;
					}
					else if (_IcePolicy == VALMEBEX.IceLink.IcePolicy.Required)
					{
						UseIce = true;
					}
				}
			}
		}

		internal bool UseIce
		{
			get
			{
				return _UseIce;
			}
			set
			{
				// The check pacer is only needed with ICE, so turning ICE off suspends it and
				// turning it on resumes it.
				if (_UseIce != value)
				{
					_CandidatePairCheckSI.Suspended = !value;
					_UseIce = value;
				}
			}
		}

		public Candidate SingleRemoteCandidateForIceBypass
		{
			get
			{
				return _SingleRemoteCandidateForIceBypass;
			}
			// Sets the peer address used when ICE is off. Ignored once Closed, and ignored when
			// the new candidate has the same IP and port as the current one. Before Start, or with
			// ICE on, it is only stored; otherwise a bypass pair is built as in Start.
			set
			{
				lock (_Lock)
				{
					if (IsClosed)
					{
						return;
					}
					if (value != null && _SingleRemoteCandidateForIceBypass != null && value.IPAddress == _SingleRemoteCandidateForIceBypass.IPAddress && value.Port == _SingleRemoteCandidateForIceBypass.Port)
					{
						return;
					}
					_SingleRemoteCandidateForIceBypass = value;
					if (!UseIce && _SingleRemoteCandidateForIceBypass != null && _Gatherer != null)
					{
						Candidate defaultLocalCandidate = _Gatherer.DefaultLocalCandidate;
						if (defaultLocalCandidate != null)
						{
							CandidatePair pair = new CandidatePair(_Lock, defaultLocalCandidate, _SingleRemoteCandidateForIceBypass, this.Gatherer.LocalParameters, RemoteParameters, Role, _TieBreaker, this.Component, _TransactionManager, UseIce)
							{
								OnStunResponse = new Action1<SendRequestSuccessArgs>(ProcessStunResponse),
								OnStateChange = new Action1<CandidatePair>(ProcessCandidatePairStateChange)
							};
							AddCandidatePairToCache(pair);
							pair.BypassConnectivityChecks();
							if (defaultLocalCandidate.Type == CandidateType.Relayed)
							{
								pair.OnOriginalRelayPermissionsObtained = new Action1<CandidatePair>(ProcessGotOriginalRelayPermissionsNonIceCP);
								pair.StartPermissionRequests();
								return;
							}
							DoSetActiveCandidatePair(pair);
						}
					}
				}
			}
		}

		/// <summary>
		/// Without ICE the candidate replaces the single bypass candidate instead of being added to
		/// the list. With ICE, a new candidate is paired with every known local candidate. A
		/// duplicate is dropped unless it matches a peer-reflexive candidate, which takes the
		/// signalled properties and priority.
		/// </summary>
		public void AddRemoteCandidate(Candidate remoteCandidate)
		{
			lock (_Lock)
			{
				if (!UseIce)
				{
					SingleRemoteCandidateForIceBypass = remoteCandidate;
					return;
				}
				if (IsClosed)
				{
					return;
				}
				Candidate knownCandidate = null;
				// Equality is decided by Candidate.Equals over the whole list; if several entries
				// match, the last one is used.
				foreach (Candidate candidate in _RemoteCandidates.Values)
				{
					if (candidate.Equals(remoteCandidate))
					{
						knownCandidate = candidate;
					}
				}
				if (knownCandidate != null && knownCandidate.Type == CandidateType.PeerReflexive)
				{
					if (knownCandidate.Priority != remoteCandidate.Priority)
					{
						Log.Debug(string.Format("Remote peer signalled a candidate {0} but this peer is already known via ICE peer reflection. Will update this candidate's properties and change its priority from {1} to {2}. This may change active candidate pair for ICE Transport {3}.", remoteCandidate.ToString(), knownCandidate.Priority.ToString(), remoteCandidate.Priority.ToString(), Id));
					}
					knownCandidate.UpdateProperties(remoteCandidate);
				}
				if (knownCandidate == null)
				{
					_RemoteCandidates.Add(remoteCandidate);
					foreach (Candidate localCandidate in _LocalCandidates)
					{
						AddCandidatePair(localCandidate, remoteCandidate);
					}
				}
			}
		}

		private void ProcessLocalCandidate(Gatherer gatherer, Candidate localCandidate)
		{
			AddLocalCandidate(localCandidate);
		}

		/// <summary>
		/// Records a local candidate and pairs it with every remote candidate. A server-reflexive
		/// candidate is replaced by its host base, so it and the base map to one local entry. A
		/// candidate already present is ignored; while Closed it is recorded but not paired.
		/// </summary>
		private void AddLocalCandidate(Candidate localCandidate)
		{
			lock (_Lock)
			{
				if (localCandidate.Type == CandidateType.ServerReflexive)
				{
					localCandidate = ((LocalReflexiveCandidate)localCandidate).LocalHostBaseCandidate;
				}
				if (!_LocalCandidates.Contains(localCandidate))
				{
					_LocalCandidates.Add(localCandidate);
					if (!IsClosed)
					{
						foreach (Candidate remoteCandidate in _RemoteCandidates.Values)
						{
							AddCandidatePair(localCandidate, remoteCandidate);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a pair unless the two sides cannot reach each other. A public relayed address is
		/// not paired with a private remote one; IPv4 and IPv6 are never mixed; TCP and UDP are
		/// never mixed; IPv6 pairs need both sides private or both public. Only pairs actually
		/// accepted into a list are cached.
		/// </summary>
		private void AddCandidatePair(Candidate localCandidate, Candidate remoteCandidate)
		{
			bool localIsPrivate = TransportAddress.IsPrivate(localCandidate.IPAddress);
			bool remoteIsPrivate = TransportAddress.IsPrivate(remoteCandidate.IPAddress);
			if (localCandidate.Type == CandidateType.Relayed && !localIsPrivate && remoteIsPrivate)
			{
				return;
			}
			AddressType localAddressType = LocalNetwork.GetAddressType(localCandidate.IPAddress);
			AddressType remoteAddressType = LocalNetwork.GetAddressType(remoteCandidate.IPAddress);
			if (localAddressType != remoteAddressType || localCandidate.Protocol != remoteCandidate.Protocol)
			{
				return;
			}
			if (localAddressType == AddressType.IPv6 && TransportAddress.IsPrivate(localCandidate.IPAddress) != TransportAddress.IsPrivate(remoteCandidate.IPAddress))
			{
				return;
			}
			// Remote candidates take the current remote ufrag and password so checks toward them
			// are signed with the right credentials.
			if (_RemoteParameters != null)
			{
				remoteCandidate.Username = _RemoteParameters.UsernameFragment;
				remoteCandidate.Password = _RemoteParameters.Password;
			}
			// Relies on Gatherer being assigned; local candidates only exist after Start sets it
			// and are cleared by Stop.
			CandidatePair pair = new CandidatePair(_Lock, localCandidate, remoteCandidate, this.Gatherer.LocalParameters, RemoteParameters, Role, _TieBreaker, this.Component, _TransactionManager, UseIce)
			{
				OnStunResponse = new Action1<SendRequestSuccessArgs>(ProcessStunResponse),
				OnStateChange = new Action1<CandidatePair>(ProcessCandidatePairStateChange),
				OnPriorityChange = new Action1<CandidatePair>(ProcessCandidatePairPriorityChange)
			};
			bool added = false;
			// A pair over a relay that still lacks permissions is parked;
			// ProcessGotOriginalRelayPermission moves it onto the check list and caches it once
			// permissions arrive.
			if (pair.AwaitingOriginalRelayPermissions)
			{
				pair.OnOriginalRelayPermissionsObtained = new Action1<CandidatePair>(ProcessGotOriginalRelayPermission);
				_CheckList.AddToAwaitingOriginalRelayPermissionsList(pair);
			}
			else
			{
				added = _CheckList.AddToOrdinaryCheckList(pair);
			}
			if (added)
			{
				AddCandidatePairToCache(pair);
			}
		}

		private void ProcessGotOriginalRelayPermission(CandidatePair pair)
		{
			lock (_Lock)
			{
				if (_CheckList.ProcessGotOriginalRelayPermission(pair))
				{
					AddCandidatePairToCache(pair);
				}
			}
		}

		/// <summary>
		/// Called by the pacer item: starts a check on the next waiting pair, or suspends the pacer
		/// when none is waiting.
		/// </summary>
		private void CheckCandidatePair(ScheduledItem item)
		{
			lock (_Lock)
			{
				CandidatePair pair = _CheckList.GetWaitingCandidatePair();
				if (pair == null)
				{
					_CandidatePairCheckSI.Suspended = true;
					return;
				}
				pair.CheckForConnectivity();
			}
		}

		/// <summary>
		/// Resolves an ICE role conflict from an incoming request and returns a 487 error response
		/// when this side keeps its role, or null when no reply is needed. Example: this side is
		/// controlling with tie-breaker 100 and the peer claims controlling with 50; since 100
		/// &gt;= 50 it answers 487. With peer value 200 it switches to controlled and returns null.
		/// Both controlled is decided the same way, the winner becoming controlling.
		/// </summary>
		private VALMEBEX.IceLink.Stun.BindingResponse VerifyIceRole(VALMEBEX.IceLink.Stun.Message message)
		{
			VALMEBEX.IceLink.Stun.Ice.ControlledAttribute controlled = message.GetIceControlled();
			VALMEBEX.IceLink.Stun.Ice.ControllingAttribute controlling = message.GetIceControlling();
			bool remoteIsControlled = false;
			bool undetectable = false;
			long remoteTieBreaker = -1L;
			VALMEBEX.IceLink.Stun.BindingResponse response = null;
			if (controlled == null && controlling == null)
			{
				undetectable = true;
				if (_log.IsWarnEnabled)
				{
					_log.Warn("Incoming STUN request contains neither ICE-CONTROLLING not ICE-CONTROLLED attributes. There may exist an ICE-Role conflict, but it is not detectable.");
				}
			}
			else if (controlled != null)
			{
				remoteIsControlled = true;
				remoteTieBreaker = controlled.Value;
			}
			else
			{
				remoteTieBreaker = controlling.Value;
			}
			if (!undetectable && Role == IceRole.Controlling && !remoteIsControlled)
			{
				if (_TieBreaker >= remoteTieBreaker)
				{
					if (_log.IsWarnEnabled)
					{
						_log.Warn("Incoming STUN request contains ICE-CONTROLLING attribute, but local IceTransport also assumes the controlling role. Won the tie-breaker. Will send an error message back and retain the controlling role.");
					}
					response = CreateIceRoleConflictResponse(message.TransactionId);
				}
				else
				{
					if (_log.IsWarnEnabled)
					{
						_log.Warn("Incoming STUN request contains ICE-CONTROLLING attribute, but local IceTransport also assumes the controlling role. Lost the tie-breaker. Will switch to the controlled role.");
					}
					Role = IceRole.Controlled;
				}
			}
			else if (!undetectable && Role == IceRole.Controlled && remoteIsControlled)
			{
				if (_TieBreaker >= remoteTieBreaker)
				{
					if (_log.IsWarnEnabled)
					{
						_log.Warn("Incoming STUN request contains ICE-CONTROLLED attribute, but local IceTransport also assumes the controlled role. Won the tie-breaker. Will switch to the controlling role.");
					}
					Role = IceRole.Controlling;
				}
				else
				{
					if (_log.IsWarnEnabled)
					{
						_log.Warn("Incoming STUN request contains ICE-CONTROLLED attribute, but local IceTransport also assumes the controllED role. Lost the tie-breaker. Will send an error message back and retain the controlled role.");
					}
					response = CreateIceRoleConflictResponse(message.TransactionId);
				}
			}
			return response;
		}

		/// <summary>
		/// Builds a failed binding response carrying error 487 and this side's tie-breaker in the
		/// attribute for its current role, which the peer uses to switch roles.
		/// </summary>
		private VALMEBEX.IceLink.Stun.BindingResponse CreateIceRoleConflictResponse(DataBuffer transactionId)
		{
			VALMEBEX.IceLink.Stun.BindingResponse response = new VALMEBEX.IceLink.Stun.BindingResponse(transactionId, false);
			response.SetErrorCode(new VALMEBEX.IceLink.Stun.ErrorCodeAttribute(487, string.Format("Ice Role Conflict. Both peers assume the {0} role, but this entity won the tie-breaker.", Role == IceRole.Controlled ? "controlled" : "controlling")));
			if (Role == IceRole.Controlled)
			{
				response.SetIceControlled(new VALMEBEX.IceLink.Stun.Ice.ControlledAttribute(_TieBreaker));
			}
			else
			{
				response.SetIceControlling(new VALMEBEX.IceLink.Stun.Ice.ControllingAttribute(_TieBreaker));
			}
			return response;
		}

		/// <summary>
		/// Answers a peer's connectivity check and feeds it back into ICE. The request must carry
		/// the expected username and a valid message integrity under the local password. The reply
		/// echoes the sender's address as XOR-MAPPED-ADDRESS, and an unknown sender becomes a
		/// peer-reflexive remote candidate. The matching pair then gets a triggered check, and
		/// USE-CANDIDATE nominates it when this side is controlled.
		/// </summary>
		private void ProcessStunRequest(VALMEBEX.IceLink.Stun.Message message, Candidate localCandidate, TransportAddress remoteAddress)
		{
			if (IsClosed)
			{
				return;
			}
			if (_Gatherer == null)
			{
				return;
			}
			IceParameters localParameters = _Gatherer.LocalParameters;
			IceParameters remoteParameters = RemoteParameters;
			if (remoteParameters == null)
			{
				return;
			}
			VALMEBEX.IceLink.Stun.UsernameAttribute username = message.GetUsername();
			if (username == null)
			{
				if (_log.IsDebugEnabled)
				{
					_log.Debug(string.Format("Ignoring request from {0}. Username required.", remoteAddress.ToString()));
				}
				return;
			}
			// Incoming requests name this side first, e.g. local ufrag abcd and remote ufrag wxyz
			// give abcd:wxyz.
			string expectedUsername = string.Format("{0}:{1}", localParameters.UsernameFragment, remoteParameters.UsernameFragment);
			if (username.Value != expectedUsername)
			{
				if (_log.IsDebugEnabled)
				{
					_log.Debug(string.Format("Ignoring request from {0}. Username '{1}' does not match expected value '{2}'.", remoteAddress.ToString(), username.Value, expectedUsername));
				}
				return;
			}
			VALMEBEX.IceLink.Stun.MessageIntegrityAttribute messageIntegrity = message.GetMessageIntegrity();
			if (messageIntegrity == null || !messageIntegrity.IsValid(VALMEBEX.IceLink.Stun.Utility.CreateShortTermKey(localParameters.Password)))
			{
				if (_log.IsDebugEnabled)
				{
					_log.Debug(string.Format("Ignoring request from {0}. Message integrity check failed.", remoteAddress.ToString()));
				}
				return;
			}
			VALMEBEX.IceLink.Stun.TransactionTransmitCounterAttribute transmitCounter = message.GetTransactionTransmitCounter();
			VALMEBEX.IceLink.Stun.BindingResponse response = VerifyIceRole(message);
			bool roleConflict = false;
			if (response == null)
			{
				response = new VALMEBEX.IceLink.Stun.BindingResponse(message.TransactionId, true);
			}
			else
			{
				roleConflict = true;
			}
			string remoteIPAddress = remoteAddress.IPAddress;
			response.SetXorMappedAddress(new VALMEBEX.IceLink.Stun.XorMappedAddressAttribute(remoteIPAddress, remoteAddress.Port, message.TransactionId));
			response.SetMessageIntegrity(new VALMEBEX.IceLink.Stun.MessageIntegrityAttribute(VALMEBEX.IceLink.Stun.Utility.CreateShortTermKey(localParameters.Password)));
			response.SetFingerprint(new VALMEBEX.IceLink.Stun.FingerprintAttribute());
			if (transmitCounter != null)
			{
				response.SetTransactionTransmitCounter(transmitCounter);
			}
			TransportAddress turnRelay = null;
			if (localCandidate.Type == CandidateType.Relayed)
			{
				turnRelay = ((LocalRelayedCandidate)localCandidate).TurnServer;
			}
			SendMessageArgs sendArgs = new SendMessageArgs(response, remoteAddress)
			{
				TurnRelay = turnRelay
			};
			// A reply is always sent, including the 487 error on a role conflict, but a
			// conflicting request goes no further.
			localCandidate.SendStunMessage(sendArgs);
			if (roleConflict)
			{
				return;
			}
			lock (_Lock)
			{
				Candidate remoteCandidate = FindMatchingRemoteCandidate(remoteAddress.IPAddress, remoteAddress.Port);
				if (remoteCandidate == null)
				{
					// A private source seen through a relay would be a private address learned via
					// the TURN server, so the request is dropped instead of creating a candidate.
					if (TransportAddress.IsPrivate(remoteAddress.IPAddress) && localCandidate.Type == CandidateType.Relayed)
					{
						if (_log.IsWarnEnabled)
						{
							_log.Warn(string.Format("Check request discarded from {0} to {1}. Potential peer-reflexive candidate had a private IP address. (Is the TURN server on the same network as the local client?)", remoteAddress.ToString(), localCandidate.ToString()));
						}
						return;
					}
					string foundation = "";
					bool unique = false;
					// Draws generated ids until none equals an existing remote foundation, so the
					// new candidate never shares a foundation with a known one.
					while (!unique)
					{
						unique = true;
						foundation = Utility.GenerateId();
						foreach (Candidate candidate in _RemoteCandidates.Values)
						{
							if (candidate.Foundation == foundation)
							{
								unique = false;
							}
						}
					}
					// A peer-reflexive candidate takes the priority the peer advertised in the
					// request's PRIORITY attribute.
					long priority = message.GetPriority().Priority;
					LocalReflexiveCandidate peerReflexiveCandidate = new LocalReflexiveCandidate(_Lock, foundation, ProtocolType.Udp, remoteAddress.IPAddress, remoteAddress.Port, CandidateType.PeerReflexive, localCandidate.IPAddress, localCandidate.Port)
					{
						LocalHostBaseCandidate = localCandidate,
						Priority = priority,
						Username = remoteParameters.UsernameFragment,
						Password = remoteParameters.Password
					};
					if (_log.IsDebugEnabled)
					{
						_log.Debug(string.Format("Learned new remote peer reflexive candidate {0}.", peerReflexiveCandidate.ToString()));
					}
					_RemoteCandidates.Add(peerReflexiveCandidate);
					remoteCandidate = peerReflexiveCandidate;
				}
				CandidatePair pair = _CheckList.FindMatchingCandidatePair(localCandidate, remoteCandidate);
				bool existingPair = true;
				bool alreadyNominated = false;
				if (pair == null)
				{
					existingPair = false;
					pair = new CandidatePair(_Lock, localCandidate, remoteCandidate, localParameters, remoteParameters, Role, _TieBreaker, this.Component, _TransactionManager)
					{
						OnStunResponse = new Action1<SendRequestSuccessArgs>(ProcessStunResponse),
						OnStateChange = new Action1<CandidatePair>(ProcessCandidatePairStateChange),
						OnPriorityChange = new Action1<CandidatePair>(ProcessCandidatePairPriorityChange)
					};
					// Marks the new pair as having received something, since the request itself
					// proves traffic from the remote side.
					pair.NotifyDataReceived(null);
					AddCandidatePairToCache(pair);
				}
				else if (pair.State == CandidatePairState.Succeeded && pair.Nominated)
				{
					// An already succeeded and nominated pair is not checked again; the request
					// only counts as received traffic, and a passive keep-alive is answered when
					// active keep-alives are off.
					alreadyNominated = true;
				}
				else
				{
					AddCandidatePairToCache(pair);
				}
				if (!alreadyNominated)
				{
					_CheckList.AddToTriggeredCheckList(pair, existingPair);
					if (Role == IceRole.Controlled && message.GetUseCandidate() != null)
					{
						// If the pair already succeeded, nomination applies at once to it and to
						// its valid pair found through RelatedValidPairId; otherwise
						// UseCandidateReceived lets DoProcessStunResponse nominate it when its
						// check succeeds.
						if (pair.State == CandidatePairState.Succeeded)
						{
							CandidatePair validPair = null;
							if (_CandidatePairCache.TryGetValue(pair.RelatedValidPairId, out validPair))
							{
								pair.Nominated = true;
								validPair.Nominated = true;
								ProcessNominatedPair();
								return;
							}
							Log.Error(string.Format("Received STUN response during connectivity checks in Controlled state with USE-Candidate flag set. Candidate Pair state with id {0} is Succeeded, but related valid pair with Id {1} has not been found in cache.", pair.Id, pair.RelatedValidPairId));
							return;
						}
						pair.UseCandidateReceived = true;
					}
				}
				else
				{
					pair.ReceivedSomething();
					if (!ActiveIceKeepAliveEnabled)
					{
						pair.SendPassiveKeepAlive();
					}
				}
			}
		}

		/// <summary>
		/// Adapter that passes this instance's state, callbacks and current role into the static
		/// response handler while holding the lock.
		/// </summary>
		private void ProcessStunResponse(SendRequestSuccessArgs e)
		{
			lock (_Lock)
			{
				DoProcessStunResponse(e, _Gatherer, RemoteParameters, State, true, _CandidatePairCache, _CheckList, _ValidList, _TieBreaker, this.Component, Options.KeepAliveInterval, new Function2<string, int, Candidate>(FindMatchingLocalCandidate), new Action1<SendRequestSuccessArgs>(ProcessStunResponse), new Action1<CandidatePair>(ProcessCandidatePairStateChange), new Action1<CandidatePair>(ProcessCandidatePairPriorityChange), new Action1<CandidatePair>(AddCandidatePairToCache), new Action0(ProcessNominatedPair), new Action1<IceRole>(UpdateRole), Role, _TransactionManager, Id, _Lock);
			}
		}

		private Candidate FindMatchingLocalCandidate(string ip, int port)
		{
			Gatherer gatherer = _Gatherer;
			if (gatherer != null)
			{
				return gatherer.FindMatchingLocalCandidate(ip, port);
			}
			return null;
		}

		private void UpdateRole(IceRole role)
		{
			Role = role;
		}

		/// <summary>
		/// Processes a binding response to a check and returns true only when the pair succeeded.
		/// The pair is found by the id stored with the request and the responder must be the pair's
		/// remote address. Auth and server errors return false with the transaction left open, a
		/// role conflict flips roles and retriggers the check, and other errors fail the pair. On
		/// success a valid pair for the mapped local address is added, with nomination if
		/// USE-CANDIDATE applies.
		/// </summary>
		internal static bool DoProcessStunResponse(SendRequestSuccessArgs e, Gatherer gatherer, IceParameters remoteParameters, TransportState state, bool checkMessageIntegrity, System.Collections.Generic.Dictionary<string, CandidatePair> candidatePairCache, CheckList checkList, ValidList validList, long tieBreaker, Component component, int keepAliveInterval, Function2<string, int, Candidate> findMatchingLocalCandidate, Action1<SendRequestSuccessArgs> processStunResponse, Action1<CandidatePair> processCandidatePairStateChange, Action1<CandidatePair> processCandidatePairPriorityChange, Action1<CandidatePair> addCandidatePairToCache, Action0 processNominatedPair, Action1<IceRole> updateRole, IceRole role, TransactionManager transactionManager, string transportId, object locker)
		{
			if (e == null)
			{
				throw new System.Exception("ICE: Received STUN response but missing SendRequestSuccessArgs.");
			}
			if (state == TransportState.Closed || state == TransportState.Failed)
			{
				return false;
			}
			if (gatherer == null)
			{
				throw new System.Exception("ICE: Received STUN response but Gatherer is not assigned to the IceTransport.");
			}
			if (remoteParameters == null)
			{
				throw new System.Exception("ICE: Received STUN response but RemoteParameters is not assigned to the IceTransport.");
			}
			if (candidatePairCache == null)
			{
				throw new System.Exception("ICE: Received STUN response but CandidatePairCache was not created in IceTransport.");
			}
			if (checkList == null)
			{
				throw new System.Exception("ICE: Received STUN response but CheckList was not created in IceTransport.");
			}
			if (validList == null)
			{
				throw new System.Exception("ICE: Received STUN response but ValidList was not created in IceTransport.");
			}
			if (transactionManager == null)
			{
				throw new System.Exception("ICE: Received STUN response but Ice TransactionManager was not created in IceTransport.");
			}
			if (transportId == null)
			{
				throw new System.Exception("ICE: Received STUN response but Ice TransactionId was not set for IceTransport.");
			}
			if (locker == null)
			{
				throw new System.Exception("ICE: Received STUN response but lock object was not created in IceTransport.");
			}
			// The request's SendMessageArgs, stored as the transaction's state, carries the id of
			// the pair that sent it.
			SendMessageArgs sendArgs = (SendMessageArgs)e.Item.State;
			string candidatePairId = sendArgs.CandidatePairId;
			CandidatePair pair = null;
			if (!candidatePairCache.TryGetValue(candidatePairId, out pair))
			{
				_log.Error(string.Format("Received STUN Response to a connectivity check on a candidate pair with ID {0}, but candidate pair with this ID does not exist in local cache. Discarding.", candidatePairId));
				return false;
			}
			if (e.RemoteAddress.IPAddress != pair.Remote.IPAddress || e.RemoteAddress.Port != pair.Remote.Port)
			{
				pair.Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Encountered error while processing STUN Binding Response. Remote address {0} did not match expected value {1}.", e.RemoteAddress.ToString(), pair.Remote.ToString())));
				return false;
			}
			// Responses are signed with the remote password, the opposite of requests, which use
			// the local one.
			if (checkMessageIntegrity)
			{
				VALMEBEX.IceLink.Stun.MessageIntegrityAttribute messageIntegrity = e.Response.GetMessageIntegrity();
				if (messageIntegrity == null)
				{
					pair.Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Check discarded from {0} to {1}. Message integrity not found.", pair.Local.ToString(), pair.Remote.ToString())));
					return false;
				}
				if (!messageIntegrity.IsValid(VALMEBEX.IceLink.Stun.Utility.CreateShortTermKey(pair.Remote.Password)))
				{
					pair.Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Check discarded from {0} to {1}. Message integrity check failed.", pair.Local.ToString(), pair.Remote.ToString())));
					return false;
				}
			}
			Error error = DatagramSocketManager.ValidateResponse(sendArgs, e.Response, e.RemoteAddress);
			if (error != null)
			{
				ErrorCode code = error.Code;
				// These errors return without removing the transaction or failing the pair, so the
				// check stays open for another attempt.
				if (code == ErrorCode.StunUnauthorized || code == ErrorCode.StunStaleCredentials || code == ErrorCode.StunInvalidMessageIntegrity || code == ErrorCode.StunMissingUsername || code == ErrorCode.StunServerError)
				{
					_log.Debug(string.Format("Retrying check from {0} to {1}. {2}", pair.Local.TransportAddress.ToString(), pair.Remote.TransportAddress.ToString(), error.GetDescription()));
					return false;
				}
				if (code == ErrorCode.StunIceRoleConflict)
				{
					// The new role is the opposite of the role advertised in our request: if we
					// sent ICE-CONTROLLING, there is no ICE-CONTROLLED attribute and we become
					// controlled.
					IceRole newRole = sendArgs.Message.GetIceControlled() == null ? IceRole.Controlled : IceRole.Controlling;
					_log.Debug(string.Format("The remote peer reports ICE Role Conflict. Changing local ICE Role to {3}. Will retry check from {0} to {1}. {2}", pair.Local.TransportAddress.ToString(), pair.Remote.TransportAddress.ToString(), error.GetDescription(), newRole == IceRole.Controlled ? "controlled" : "controlling"));
					Action1<IceRole> roleHandler = updateRole;
					if (roleHandler != null)
					{
						roleHandler(newRole);
					}
					checkList.AddToTriggeredCheckList(pair, true);
					return false;
				}
				transactionManager.Remove(e.Item, pair);
				pair.Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Check failed from {0} to {1}: {2}", pair.Local.TransportAddress.ToString(), pair.Remote.TransportAddress.ToString(), error.GetDescription())));
				return false;
			}
			transactionManager.Remove(e.Item, pair);
			VALMEBEX.IceLink.Stun.XorMappedAddressAttribute mappedAddress = e.Response.GetXorMappedAddress();
			if (mappedAddress == null)
			{
				pair.Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Check discarded from {0} to {1}. XOR-mapped address not found.", pair.Local.ToString(), pair.Remote.ToString())));
				return false;
			}
			Candidate localCandidate = null;
			if (findMatchingLocalCandidate != null)
			{
				localCandidate = findMatchingLocalCandidate(mappedAddress.IPAddress, mappedAddress.Port);
			}
			// An unknown mapped address means a local peer-reflexive candidate. It is registered
			// with the gatherer using the sending candidate's host base and the priority from our
			// request, unless it is a private address seen through a relay.
			if (localCandidate == null)
			{
				if (TransportAddress.IsPrivate(mappedAddress.IPAddress) && e.Relayed)
				{
					pair.Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Check discarded from {0} to {1}. Potential local peer-reflexive candidate had a private XOR-mapped IP address {2} and port {3}. (Is the TURN server on the same network as the remote client?)", pair.Local.ToString(), pair.Remote.ToString(), mappedAddress.IPAddress, mappedAddress.Port.ToString())));
					return false;
				}
				Candidate baseCandidate = pair.Local;
				if (baseCandidate.Type == CandidateType.PeerReflexive)
				{
					baseCandidate = ((LocalReflexiveCandidate)baseCandidate).LocalHostBaseCandidate;
				}
				long priority = sendArgs.Message.GetPriority().Priority;
				string foundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.PeerReflexive, mappedAddress.IPAddress, null, ProtocolType.Udp);
				LocalReflexiveCandidate peerReflexiveCandidate = new LocalReflexiveCandidate(locker, foundation, ProtocolType.Udp, mappedAddress.IPAddress, mappedAddress.Port, CandidateType.PeerReflexive, baseCandidate.IPAddress, baseCandidate.Port)
				{
					AdapterSpeed = baseCandidate.AdapterSpeed,
					LocalHostBaseCandidate = baseCandidate,
					Priority = priority,
					Username = baseCandidate.Username,
					Password = baseCandidate.Password
				};
				localCandidate = gatherer.RegisterLocalPeerReflexiveCandidate(peerReflexiveCandidate);
				// When the gatherer keeps the new candidate, the valid pair uses the host base,
				// since peer-reflexive traffic leaves through that base; an existing registered
				// candidate is used as returned.
				if (object.ReferenceEquals(localCandidate, peerReflexiveCandidate))
				{
					_log.Debug(string.Format("Learned new local peer reflexive candidate {0} for IceTransport {1}.", peerReflexiveCandidate.ToString(), transportId));
					localCandidate = baseCandidate;
				}
			}
			else if (localCandidate.Type == CandidateType.ServerReflexive)
			{
				// A server-reflexive match also maps to its host base, falling back to the pair's
				// own local candidate when no base is set.
				localCandidate = ((LocalReflexiveCandidate)localCandidate).LocalHostBaseCandidate;
				if (localCandidate == null)
				{
					localCandidate = pair.Local;
				}
			}
			Candidate remoteCandidate = pair.Remote;
			if (localCandidate == null || remoteCandidate == null)
			{
				_log.Error(string.Format("Invalid candidates for candidate pair check. {0}{1}", localCandidate == null ? "Local candidate was null. " : "", remoteCandidate == null ? "Remote candidate was null." : ""));
				return false;
			}
			// The valid pair is the checked pair itself when the mapped address matches its local
			// side; otherwise an existing or new pair for the mapped candidate is used, and a new
			// one is cached, prioritized and, if relayed, given permission requests.
			CandidatePair validPair = checkList.FindMatchingCandidatePair(localCandidate, remoteCandidate);
			if (validPair == null)
			{
				validPair = new CandidatePair(locker, localCandidate, remoteCandidate, gatherer.LocalParameters, remoteParameters, role, tieBreaker, component, transactionManager)
				{
					OnStunResponse = processStunResponse,
					OnStateChange = processCandidatePairStateChange,
					OnPriorityChange = processCandidatePairPriorityChange
				};
				if (addCandidatePairToCache != null)
				{
					addCandidatePairToCache(validPair);
				}
				validPair.AssignPriority(role);
				if (validPair.Local.Type == CandidateType.Relayed)
				{
					validPair.StartPermissionRequests();
				}
			}
			validPair.Valid = true;
			if (validPair.RelatedValidPairId == null)
			{
				// A valid pair with no link yet points at itself, so lookups through
				// RelatedValidPairId also work on it.
				validPair.RelatedValidPairId = validPair.Id;
			}
			validPair.State = CandidatePairState.Succeeded;
			validList.AddCandidatePair(validPair);
			pair.RelatedValidPairId = validPair.Id;
			pair.State = CandidatePairState.Succeeded;
			// Controlling nominates when its own request carried USE-CANDIDATE; controlled
			// nominates when the peer's earlier request did.
			if ((role == IceRole.Controlling && sendArgs.Message.GetUseCandidate() != null) || (role == IceRole.Controlled && pair.UseCandidateReceived))
			{
				validPair.Nominated = true;
				if (processNominatedPair != null)
				{
					processNominatedPair();
				}
			}
			return true;
		}

		/// <summary>
		/// A priority change matters only for pairs already valid: the valid list is re-sorted and
		/// the active pair re-chosen; pairs still checking are left alone.
		/// </summary>
		private void ProcessCandidatePairPriorityChange(CandidatePair candidatePair)
		{
			lock (_Lock)
			{
				CandidatePair validPair = _ValidList.FindMatchingCandidatePair(candidatePair.Local, candidatePair.Remote);
				if (validPair != null)
				{
					Log.Debug(string.Format("The priority of the candidate pair {0} changed. This may lead to setting a new active candidate pair.", candidatePair.ToString()));
					_ValidList.Reorder(validPair);
					UpdateActivePair();
					return;
				}
				Log.Debug(string.Format("The priority of the candidate pair {0} changed, but connectivity checks on this candidate pair have not yet completed. No priority reordering is necessary.", candidatePair.ToString()));
			}
		}

		private void UpdateActivePair()
		{
			ProcessNominatedPair();
		}

		/// <summary>
		/// The choice is read before taking the lock. While open the best nominated pair always
		/// becomes active; once Closed only clearing to null is allowed.
		/// </summary>
		private void ProcessNominatedPair()
		{
			CandidatePair nominatedPair = _ValidList.NominatedPairWithHighestPriority;
			lock (_Lock)
			{
				if (!IsClosed || nominatedPair == null)
				{
					ActiveCandidatePair = nominatedPair;
				}
			}
		}

		/// <summary>
		/// Only with the ActiveOnly keep-alive policy are valid pairs other than the active one
		/// stopped.
		/// </summary>
		private void StopNonActivePairs()
		{
			if (Options.KeepAlivePolicy == KeepAlivePolicy.ActiveOnly)
			{
				lock (_Lock)
				{
					foreach (CandidatePair pair in _ValidList.CandidatePairs)
					{
						StopNonActivePair(pair);
					}
				}
			}
		}

		/// <summary>
		/// Pairs with lower priority than the active pair, or any pair when none is active, stop
		/// immediately. Example: active priority 100 stops a pair at 90 now. A succeeded pair at
		/// 100 or above is stopped after 5000 through a one-shot item, unless it becomes active
		/// first, which cancels the item.
		/// </summary>
		private void StopNonActivePair(CandidatePair pair)
		{
			if (pair.Equals(ActiveCandidatePair))
			{
				return;
			}
			if (ActiveCandidatePair == null || ActiveCandidatePair.Priority > pair.Priority)
			{
				pair.Stop();
				return;
			}
			if (pair.StopCandidatePair == null && pair.State == CandidatePairState.Succeeded)
			{
				ScheduledItem stopItem = new ScheduledItem(new Action1<ScheduledItem>((ScheduledItem item) =>
				{
					pair.Stop();
				}), 5000, ScheduledItem.Unset, ScheduledItem.Unset, 1);
				pair.StopCandidatePair = stopItem;
				if (_Scheduler != null)
				{
					_Scheduler.Add(stopItem);
				}
			}
		}

		/// <summary>
		/// Linear search on exact IP string and port; the first match wins and null means unknown.
		/// </summary>
		public Candidate FindMatchingRemoteCandidate(string ipAddress, int port)
		{
			lock (_Lock)
			{
				foreach (Candidate candidate in _RemoteCandidates.Values)
				{
					if (candidate.IPAddress == ipAddress && candidate.Port == port)
					{
						return candidate;
					}
				}
				return null;
			}
		}

		private ScheduledItem CreateKeepAliveScheduledItem()
		{
			int interval = Options.KeepAliveInterval;
			return new ScheduledItem(new Action1<ScheduledItem>(DispatchActiveKeepAlive), interval, interval, ScheduledItem.Unset, ScheduledItem.Unset);
		}

		/// <summary>
		/// Sends an active keep-alive on every valid pair, skipped once Stop has cleared the flag.
		/// </summary>
		private void DispatchActiveKeepAlive(ScheduledItem item)
		{
			lock (_Lock)
			{
				if (_KeepAliveActive)
				{
					foreach (CandidatePair pair in _ValidList.CandidatePairs)
					{
						pair.DispatchActiveKeepAlive();
					}
				}
			}
		}

		private void AddCandidatePairToCache(CandidatePair candidatePair)
		{
			lock (_Lock)
			{
				// Indexer assignment, so adding a pair whose Id is already cached replaces the
				// entry instead of throwing.
				_CandidatePairCache[candidatePair.Id] = candidatePair;
			}
		}

		/// <summary>
		/// Byte counters are read without the lock; candidates, pairs and the active pair are
		/// snapshotted under it and their stats built after release. ActiveCandidatePair in stats
		/// stays unset when no pair is active.
		/// </summary>
		public void UpdateStats(TransportStats stats)
		{
			stats.BytesSent = BytesSent.Value;
			stats.BytesReceived = BytesReceived.Value;
			Candidate[] localCandidates;
			Candidate[] remoteCandidates;
			CandidatePair[] candidatePairs;
			CandidatePair activePair;
			lock (_Lock)
			{
				localCandidates = LocalCandidates;
				remoteCandidates = RemoteCandidates;
				System.Collections.Generic.List<CandidatePair> pairList = new System.Collections.Generic.List<CandidatePair>();
				foreach (CandidatePair pair in _CandidatePairCache.Values)
				{
					pairList.Add(pair);
				}
				candidatePairs = pairList.ToArray();
				activePair = ActiveCandidatePair;
			}
			System.Collections.Generic.List<CandidateStats> localStats = new System.Collections.Generic.List<CandidateStats>();
			foreach (Candidate candidate in localCandidates)
			{
				localStats.Add(candidate.GetStats());
			}
			System.Collections.Generic.List<CandidateStats> remoteStats = new System.Collections.Generic.List<CandidateStats>();
			foreach (Candidate candidate in remoteCandidates)
			{
				remoteStats.Add(candidate.GetStats());
			}
			System.Collections.Generic.List<CandidatePairStats> pairStats = new System.Collections.Generic.List<CandidatePairStats>();
			foreach (CandidatePair pair in candidatePairs)
			{
				pairStats.Add(pair.GetStats(Id));
			}
			stats.LocalCandidates = localStats.ToArray();
			stats.RemoteCandidates = remoteStats.ToArray();
			stats.CandidatePairs = pairStats.ToArray();
			if (activePair != null)
			{
				stats.ActiveCandidatePair = activePair.GetStats(Id);
			}
		}

		private static ILog _log = Log.GetLogger(typeof(Transport));
	}
}
