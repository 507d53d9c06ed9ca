using System;
using VALMEBEX.IceLink.Stun;
using VALMEBEX.IceLink.Stun.Turn;


namespace VALMEBEX.IceLink.Ice
{
    /// <summary>
    /// Represents the local endpoint for receiving raw data through a relay server, 
    /// which creates a proxy for granting remote peers a means to send data to a
    /// local peer located behind a firewall.
    /// </summary>
    internal class LocalRelayedCandidate : Candidate
    {
        private long _Expires;
        private int _hashCode;
        private string _TurnUsername;
        private string _TurnPassword;
        private string _TurnRealm;
        private TransportAddress _TurnServer;
        private TransactionManager _TransactionManager;
        private string _DeallocateItemId;
        private string _RefreshItemId;
        private LocalRelayedCandidateState _RelayState;

        /// <summary>
        /// Changing the expiry always reschedules the refresh. The old item is removed before a new
        /// one is generated from the new Expires value. An unchanged value does nothing, so
        /// existing transactions are kept.
        /// </summary>
        private long Expires
        {
            get
            {
                return _Expires;
            }
            set
            {
                // Note: Object lock not employed in getter, using a read lock.
                if (value != _Expires)
                {
                    lock (Lock)
                    {
                        _Expires = value;

                        if (!string.IsNullOrEmpty(_RefreshItemId))
                        {
                            _TransactionManager.Remove(_RefreshItemId, this);
                        }

                        // Assume this.Expires could be restored if called by a
                        // refresh response, occurring before the expire time.
                        ScheduledItem scheduledItem = GenerateAllocationRefreshScheduledItem();
                        _RefreshItemId = _TransactionManager.AddTransaction(scheduledItem, this);
                    }
                }
            }
        }

        internal string Nonce { get; set; }

        public TransportAddress TurnServer { get { return _TurnServer; } }

        private bool _RefreshScheduled { get { return !string.IsNullOrEmpty(_RefreshItemId); } }

        /// <summary>
        /// Called when the relayed candidate ready state is changed.
        /// </summary>
        public Action1<LocalRelayedCandidateState> OnRelayStateChanged { get; set; }

        /// <summary>
        /// The state of relay's lifecycle.
        /// </summary>
        public LocalRelayedCandidateState RelayState
        {
            get
            {
                // Note: Object lock not employed in getter, using a read lock.
                return _RelayState;
            }
            // The callback runs under Lock, before the base State is updated. Only a Ready
            // candidate moves to Closed or Failed. Other base states are left as they are.
            private set
            {
                lock (Lock) // Read-modify-write readyState and update candidate.State.
                {
                    if (value != _RelayState)
                    {
                        _RelayState = value;

                        var callback = OnRelayStateChanged;
                        if (callback != null) { callback(_RelayState); }

                        if (_RelayState == LocalRelayedCandidateState.Closing || _RelayState == LocalRelayedCandidateState.Closed)
                        {
                            if (State == LocalCandidateState.Ready)
                            {
                                State = LocalCandidateState.Closed;
                            }
                        }
                        else if (_RelayState == LocalRelayedCandidateState.Failed)
                        {
                            if (State == LocalCandidateState.Ready)
                            {
                                State = LocalCandidateState.Failed;
                            }
                        }
                        else if (_RelayState == LocalRelayedCandidateState.Refreshing || _RelayState == LocalRelayedCandidateState.Allocated)
                        {
                            // Do nothing. Note that the allocation in existence may be from either the ALLOCATING (timed out, but candidate remains) or REFRESHING states.
                        }
                    }
                }
            }
        }

        public bool Open
        {
            // Note: Object lock not employed in getter, using a read lock.
            get { return _RelayState == LocalRelayedCandidateState.Allocated || _RelayState == LocalRelayedCandidateState.Refreshing; }
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        private int _StunRequestTimeout = ScheduledItem.Unset;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockObject">The object lock.</param>
        /// <param name="lifetime">The lifetime in seconds.</param>
        public LocalRelayedCandidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, string relatedAddress, int relatedPort, long lifetime, 
                                                                        string turnUserName, string turnPassword, string nonce, string turnRealm, TransportAddress server, TransactionManager manager, int stunRequestTimeout)
            : base(lockObject, foundation, protocol, address, port, CandidateType.Relayed, relatedAddress, relatedPort)
        {
            // Lifetime is in seconds, but Scheduler time is in milliseconds. A lifetime of 0 or
            // less yields a candidate that starts Closed and never schedules refreshes.
            _Expires = Scheduler.GetCurrentTime() + (lifetime * 1000);

            if (lifetime > 0)
            {
                RelayState = LocalRelayedCandidateState.Allocated;
            }
            else
            {
                RelayState = LocalRelayedCandidateState.Closed;
            }
            _TurnServer = server;
            _TurnUsername = turnUserName;
            _TurnPassword = turnPassword;
            Nonce = nonce;
            _TurnRealm = turnRealm;
            _TransactionManager = manager;
            // The hash is random per instance, so two candidates with equal addresses still hash
            // apart.
            _hashCode = Guid.NewGuid().GetHashCode();

            _StunRequestTimeout = stunRequestTimeout;
        }

        /// <summary>
        /// Starts, not schedules, the scheduled refresh transaction periodically 
        /// refreshing the relay allocation.
        /// 
        /// Requires this._ReadyState == LocalRelayedCandidateState.ALLOCATED.
        /// </summary>
        public void StartScheduleRefreshTransactions()
        {
            lock (Lock)
            {
                // The schedule expiration refresh transactions have yet to complete.
                if (_RefreshScheduled && Open)
                {
                    return;
                }

                lock (Lock)
                {
                    // The allocation failed to refresh at an initial stage before the initial expire time.
                    if (RelayState == LocalRelayedCandidateState.Allocated)
                    {
                        // Schedule a transaction to refresh this candidate's corresponding allocation before the expire date.
                        var scheduledItem = GenerateAllocationRefreshScheduledItem();
                        _RefreshItemId = _TransactionManager.AddTransaction(scheduledItem, this);
                    }
                }
            }
        }

        public void StopRelayTransactions(bool deallocate)
        {
            lock (Lock)
            {
                // The allocation failed to refresh at an initial stage before the initial expire time, so assume the candidate was deallocated.
                if (!_RefreshScheduled)
                {
                    // Do not deallocate, because there is no call to do so, and assume that allocation (in existence from ALLOCATED state) is no longer in existence.
                    if (RelayState == LocalRelayedCandidateState.Allocated)
                    {
                        RelayState = LocalRelayedCandidateState.Closed;
                    }
                    // Note: Do not unreservedly set the state to CLOSING, because it my be in state REFRESHING and a refresh transaction is still in progress.
                    else if (RelayState == LocalRelayedCandidateState.Refreshing)
                    {
                        // A Refreshing relay is expected to own a refresh item, so reaching here
                        // without one raises an exception instead of guessing a state.
                        throw new Exception(String.Format("Inconsistent state {0} of the local relayed candidate when stop request received.", _RelayState.ToString()));
                    }
                    return;
                }

                // Note: Unfortunately, we cannot remove the refresh transaction from DatagramSocketManager (of this and all ICE stacks)
                //       without tightly coupling ICE with the underlying socket manager, which we currently do not have to do. We can,
                //       however, remove the transaction from the LocalRelayedCandidate's TransactionManager.
                if (_TransactionManager != null && !String.IsNullOrEmpty(_RefreshItemId))
                {
                    // The refresh item is removed before deallocating, so a late refresh cannot
                    // reopen the allocation.
                    _TransactionManager.Remove(_RefreshItemId, this);
                    _RefreshItemId = null;
                }
                if (deallocate)
                {
                    Deallocate();
                }
                else
                {
                    // Going through Closing fires the callback for both transitions, the same way
                    // a deallocate would.
                    RelayState = LocalRelayedCandidateState.Closing;
                    RelayState = LocalRelayedCandidateState.Closed;
                }
            }
        }

        /// <summary>
        /// Generates a scheduled item to dispatch refresh requests at intervals 
        /// shorter than the LifeTime attribute suggest in <see cref="AllocateResponse">the 
        /// TURN Allocate Response</see>.
        /// </summary>
        private ScheduledItem GenerateAllocationRefreshScheduledItem()
        {
            RefreshRequest allocationRefreshRequest = new RefreshRequest();
            allocationRefreshRequest.SetUsername(new UsernameAttribute(_TurnUsername));
            allocationRefreshRequest.SetRealm(new RealmAttribute(_TurnRealm));
            allocationRefreshRequest.SetNonce(new NonceAttribute(Nonce));
            // The long-term key is rebuilt on every call, so the current credentials and Nonce are
            // always used.
            allocationRefreshRequest.SetMessageIntegrity(new MessageIntegrityAttribute(VALMEBEX.IceLink.Stun.Utility.CreateLongTermKey(_TurnUsername, _TurnRealm, _TurnPassword)));

            // Nonce is read when this item is created. A later nonce change only takes effect in
            // items generated afterward.
            SendMessageArgs args = new SendMessageArgs(allocationRefreshRequest, this.TurnServer)
            {
                RelayPassword = _TurnPassword,
                OnResponse = ProcessRefreshResponse,
                OnFailure = ProcessRefreshExecutionFailed
            };

            // Refresh scheduled this many milliseconds before this allocation expires.
            // There shouldn't be much change in the lifetime attribute of the response.
            int invocationLifetimeLimit = MathAssistant.Max(0, (int)(this.Expires - Scheduler.GetCurrentTime() - 60000));

            ScheduledItem scheduledItem = new ScheduledItem(
                this.SendStunAndInsertAttemptMessage,
                invocationLifetimeLimit,              // this allocation's expires - current time - permission expires before (turn deallocation is not an accepted refresh lifetime) 
                100,                                  // initial delay, initial; pass double checks if initial scheduled item invocation to start
                15000,                                // delay is always overridden on the next sweep if the transaction remains
                ScheduledItem.Unset)                  // max attempts not supported (or necessary) in this implementation
            {
                State = args,
                IntervalBackoffMultiplier = 2,        // incorrect but suitable multiplier in this implementation
                TimeoutCallback = ProcessRefreshTimedout
            };
            return scheduledItem;
        }

        private void ProcessRefreshTimedout(ScheduledItem item)
        {
            SendMessageArgs args = (SendMessageArgs)item.State;
            _TransactionManager.Remove(item, this);
            var transportAddress = TransportAddress;
            var transportAddressStrn = transportAddress == null ? string.Empty : transportAddress.ToString();
            string message = string.Format("Refresh request request from {2} to {0}:{1} timed out.", args.Address.IPAddress, args.Address.Port.ToString(), transportAddressStrn);
            Log.Error(message);

            Error error = new Error(ErrorCode.IceRefreshTimeout, new Exception(message));
            ProcessRefreshFailure(error);
        }

        private void ProcessRefreshExecutionFailed(SendRequestFailureArgs e)
        {
            Error err = e.Error;
            var message = err != null ? err.GetDescription() : "";
            Log.Error(string.Format(string.Format("Refresh request failed for {0}. {1}", ToString(), message)));
            ProcessRefreshFailure(err);
        }

        /// <summary>
        /// Consumes a refresh response.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessRefreshResponse(SendRequestSuccessArgs e)
        {
            Message response = e.Response;
            if (response as RefreshResponse == null)
            {
                return;
            }
            
            ScheduledItem item = e.Item;
            SendMessageArgs args = (SendMessageArgs)item.State;
            long timeStamp = Scheduler.GetCurrentTime();
            // The remaining retry budget is the original limit minus the time already spent. For
            // example, a limit of 540000 ms begun at t=1000 and answered at t=541000 leaves 0, so
            // the retry branch below is skipped.
            int invocationLifetimeLimit = (int)(item.InvocationLifetimeLimit + item.OriginalInvocationTime - timeStamp);
            TransportAddress remoteAddress = e.RemoteAddress;

            Error error = DatagramSocketManager.ValidateResponse(args, response, remoteAddress);

            // relayRttMs isn't really the RTT of the relayed candidate, but rather the RTT to the relay.
            int relayRttMs = TransactionManager.CalculateInstantaneousRtt(false, e, true, timeStamp);
            // Non-positive samples are ignored, so the smoothed value keeps its prior value. It
            // starts at -1 until the first valid sample.
            if (relayRttMs > 0)
            {
                LastRelayServerRoundTripTime = TransactionManager.CalculateInstantaneousRtt(false, e, true, timeStamp);
                SmoothedRelayServerRoundTripTime = TransactionManager.CalculateSmoothedRtt(relayRttMs, SmoothedRelayServerRoundTripTime);
            }

            if (error == null)
            {
                LifetimeAttribute lifetime = response.GetLifetime();
                // With no refresh scheduled, the transaction was stopped or failed while this
                // response was in flight. Extending Expires then would schedule a new refresh
                // through the setter.
                if (lifetime != null && _RefreshScheduled) // A deallocate refresh response may be received while attempting to send refresh.
                {
                    if (Log.IsDebugEnabled) { Log.Debug(string.Format("Allocation extended by {0} seconds for {1}.", lifetime.Lifetime.ToString(), ToString())); }
                    // Expires is in milliseconds and the lifetime in seconds. This assignment also
                    // replaces the scheduled refresh item with one sized to the new expiry.
                    Expires = timeStamp + (lifetime.Lifetime * 1000);
                }
                // The setter has already replaced _RefreshItemId, so this removes only the
                // answered item, not the newly scheduled refresh.
                _TransactionManager.Remove(item, this);
                return;
            }
            
            if (error.Code == ErrorCode.StunStaleNonce)
            {
                StaleNonceError staleNonceError = (StaleNonceError)error;
                Nonce = staleNonceError.Nonce.Value;
            }
            else if (error.Code == ErrorCode.StunServerError)
            {
                // Attempt again.
            }
            else
            {
                string message = string.Format("Refresh request failed for {0}. {1}", ToString(), error.GetDescription());
                Error refreshError = new Error(ErrorCode.IceRefreshError, new Exception(message));
                Log.Error(string.Format(message));
                ProcessRefreshFailure(refreshError);
                return;
            }

            // A stale nonce and a server error both fall through to here and retry. Other errors
            // have already returned above.
            if (invocationLifetimeLimit > 0 && _RefreshScheduled)
            {
                _TransactionManager.Remove(item, this);
                ScheduledItem scheduledItem = GenerateAllocationRefreshScheduledItem();
                scheduledItem.InvocationLifetimeLimit = invocationLifetimeLimit;
                // The retry fires after 20 ms, not the usual interval, because the server is
                // already reachable.
                scheduledItem.Delay = 20;
                lock (Lock)
                {
                    // A stop or failure may have closed the candidate since the check above.
                    // Adding an item then would restart refreshing after close.
                    if (this.RelayState != LocalRelayedCandidateState.Closed)
                    {
                        this._RefreshItemId = _TransactionManager.AddTransaction(scheduledItem, this);
                    }
                }
            }
            else
            {
                // Once the retry budget is used up, or no refresh is scheduled, the exchange ends
                // as a timeout, which logs and marks the relay Failed.
                ProcessRefreshTimedout(item);
            }
        }


        /// <summary>
        /// Finalize failed refresh state.
        /// </summary>
        /// <param name="error">The error state to transition to; however, setting this error state to any of the other erroneous refresh states.</param>
        private void ProcessRefreshFailure(Error error)
        {
            // Only the first failure while a refresh is scheduled sets Error and Failed. Later
            // failures find _RefreshItemId null and are ignored.
            lock (Lock)
            {
                if (_RefreshScheduled)
                {
                    if (_TransactionManager != null)
                    {
                        _TransactionManager.Remove(_RefreshItemId, this);
                        _RefreshItemId = null;
                    }
                    Error = error;
                    RelayState = LocalRelayedCandidateState.Failed;
                }
            }
        }

        /// <summary>
        /// Dispatches a request to the relay server to sever any allocation referencing the candidate proxy.
        /// </summary>
        public void Deallocate()
        {
            // Closing is set first, so Open turns false and the base state closes before the
            // request goes out.
            RelayState = LocalRelayedCandidateState.Closing;

            RefreshRequest deallocateRequest = new RefreshRequest();
            // A refresh with lifetime 0 is the TURN way to release an allocation.
            deallocateRequest.SetLifetime(new LifetimeAttribute(0));
            deallocateRequest.SetUsername(new UsernameAttribute(_TurnUsername));
            deallocateRequest.SetRealm(new RealmAttribute(_TurnRealm));
            deallocateRequest.SetNonce(new NonceAttribute(Nonce));
            deallocateRequest.SetMessageIntegrity(new MessageIntegrityAttribute(VALMEBEX.IceLink.Stun.Utility.CreateLongTermKey(_TurnUsername, _TurnRealm, _TurnPassword)));

            SendMessageArgs args = new SendMessageArgs(deallocateRequest, this.TurnServer)
            {
                RelayPassword = _TurnPassword,
                OnResponse = ProcessDeallocateResponse,
                OnFailure = ProcessDeallocateExecutionFailed
            };

            ScheduledItem scheduledItem = new ScheduledItem(
                this.SendStunMessage,
                0,                              // initial invocation limit, more than enough retry attempts until state is marked closed
                100,                            // initial delay, initial; pass double checks if initial scheduled item invocation to start
                _StunRequestTimeout,            // response rate limiter base
                ScheduledItem.Unset)            // max attempts not supported (or necessary) in this implementation
            {
                State = args,
                IntervalBackoffMultiplier = 2,  // incorrect but suitable multiplier in this implementation
                TimeoutCallback = ProcessDeallocateTimedout,
            };

            _DeallocateItemId = _TransactionManager.AddTransaction(scheduledItem, this);
        }

        private void ProcessDeallocateResponse(SendRequestSuccessArgs e)
        {
            Message response = e.Response;
            if (response as RefreshResponse == null)
            {
                return;
            }
            
            ScheduledItem item = e.Item;
            SendMessageArgs args = (SendMessageArgs)item.State;

            int invocationLifetimeLimit = (int)(item.InvocationLifetimeLimit + item.OriginalInvocationTime - Scheduler.GetCurrentTime());
            TransportAddress remoteAddress = e.RemoteAddress;

            Error error = DatagramSocketManager.ValidateResponse(args, response, remoteAddress);
            if (error == null)
            {
                _TransactionManager.Remove(item, this);
                Log.Debug(string.Format("Local relayed candidate {0} was successfully deallocated on the relay server.", ToString()));
                _DeallocateItemId = null;
                RelayState = LocalRelayedCandidateState.Closed;
                return;
            }
            
            if (error.Code == ErrorCode.StunStaleNonce)
            {
                StaleNonceError staleNonceError = (StaleNonceError)error;
                Nonce = staleNonceError.Nonce.Value;

                // Update the message with this new nonce, for future attempts.
                ((SendMessageArgs)item.State).Message.SetNonce(new NonceAttribute(Nonce)); 
            }
            else if (error.Code == ErrorCode.StunServerError) // Attempt again.
            {
                // Attempt again.
            }
            else if (error.Code == ErrorCode.StunTurnAllocationMismatch)
            {
                _TransactionManager.Remove(item, this);
                _DeallocateItemId = null;
                RelayState = LocalRelayedCandidateState.Closed;
                return;
            }
            else if (error != null)
            {
                if (Log.IsDebugEnabled) { Log.Debug(string.Format("Deallocate failed for {0}. {1}", ToString(), error.GetDescription())); }
                _DeallocateItemId = null;
                _TransactionManager.Remove(item, this);
                RelayState = LocalRelayedCandidateState.Closed;
                return;
            }

            // A stale nonce or server error reaches here. When the budget is gone, the candidate
            // closes anyway and the server-side allocation is left to expire.
            if (invocationLifetimeLimit <= 0)
            {
                if (Log.IsWarnEnabled) { Log.Warn(string.Format("Deallocate failed for {0} after several attempts. {1}", ToString(), error.GetDescription())); }
                lock (Lock)
                {
                    // Do nothing. The candidate allocation cannot be reclaimed, but TURN drops inactive allocations after a timeout, likely the now
                    // abandoned allocation will time out.
                    RelayState = LocalRelayedCandidateState.Closed;
                }
            }
            else
            {
                _TransactionManager.Remove(item, this);
                // The same item is re-added with the leftover budget and a 20 ms delay.
                item.InvocationLifetimeLimit = invocationLifetimeLimit;
                item.Delay = 20;
                _TransactionManager.AddTransaction(item, this);
            }
        }

        private void ProcessDeallocateTimedout(ScheduledItem item)
        {
            if (Log.IsWarnEnabled) { Log.Warn(string.Format("Deallocate timed out for {0} after several attempts.", ToString())); }
            _TransactionManager.Remove(item, this);
            RelayState = LocalRelayedCandidateState.Closed;
        }

        private void ProcessDeallocateExecutionFailed(SendRequestFailureArgs e)
        {
            if (Log.IsWarnEnabled) { Log.Warn(string.Format("Deallocate timed out for {0}.", ToString())); }

            // Removal by id happens only while a deallocate is pending. Either way, the state ends
            // Closed.
            if (_TransactionManager != null && !String.IsNullOrEmpty(_DeallocateItemId))
            {
                _TransactionManager.Remove(_DeallocateItemId, this);
                _DeallocateItemId = null;
            }
            RelayState = LocalRelayedCandidateState.Closed;
        }

        /// <summary>
        /// Every transaction owned by this candidate is dropped at once, so no refresh or
        /// deallocate can fire afterward.
        /// </summary>
        internal void ProcessDSMFailure()
        {
            lock (Lock)
            {
                if (_TransactionManager != null)
                {
                    _TransactionManager.Remove(this);
                    _RefreshItemId = null;
                    _DeallocateItemId = null;
                }

                RelayState = LocalRelayedCandidateState.Closed;
            }
        }

        internal CreatePermissionRequest GeneratePermissionRequest(string ipAddress)
        {
            CreatePermissionRequest req = new CreatePermissionRequest();
            // Only the IP address matters for a TURN permission, so the port is 0.
            req.SetXorPeerAddress(new XorPeerAddressAttribute(ipAddress, 0, req.TransactionId));
            req.SetUsername(new UsernameAttribute(_TurnUsername));
            req.SetRealm(new RealmAttribute(_TurnRealm));
            req.SetNonce(new NonceAttribute(Nonce));
            req.SetMessageIntegrity(new MessageIntegrityAttribute(VALMEBEX.IceLink.Stun.Utility.CreateLongTermKey(_TurnUsername, _TurnRealm, _TurnPassword)));
            return req;
        }

        /// <summary>
        /// The relay server's most recent round-trip time in milliseconds,
        /// for any refresh response.
        /// </summary>
        public int LastRelayServerRoundTripTime { get; internal set; }

        private int _SmoothedRelayServerRoundTripTime = -1;

        /// <summary>
        /// The locally smoothed round trip time to the relay server.
        /// </summary>
        public int SmoothedRelayServerRoundTripTime
        {
            get { return _SmoothedRelayServerRoundTripTime; }
            set { _SmoothedRelayServerRoundTripTime = value; }
        }
    }

    internal class SendMessageArgs
    {
        internal bool RaiseServerReflexiveCandidates { get; set; }

        internal string RelayPassword { get; set; }

        public Message Message { get; set; }

        public TransportAddress Address { get; set; }

        public string CandidatePairId { get; set; }

        public TransportAddress TurnRelay { get; set; }

        public Action1<SendRequestSuccessArgs> OnResponse { get; set; }

        public Action1<SendRequestFailureArgs> OnFailure { get; set; }

        public bool Cancelled { get; protected set; }

        /// <summary>
        /// Cancels the transaction from ever sending another message again.
        /// </summary>
        public void CancelTransaction()
        {
            Cancelled = true;
        }

        /// <summary>
        /// A null message or address is rejected here, so later senders can use both without
        /// checks.
        /// </summary>
        public SendMessageArgs(Message message, TransportAddress address)
        {
            if (message == null)
            {
                throw new Exception("request cannot be null.");
            }
            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }
            Message = message;
            Address = address;
            this.RaiseServerReflexiveCandidates = true;
        }

        /// <summary>
        /// Used to calculate the RTT for a request-response datagram socket exchange.
        /// </summary>
        public long DispatchTimestamp { get; set; }
    }

    internal class SendRequestBeforeSendArgs : Dynamic
    {
        public SocketManager MessageBroker { get; internal set; }

        public Message Request { get; internal set; }

        public TransportAddress Address { get; internal set; }

        public int Attempt { get; internal set; }

        public TransportAddress TurnRelay { get; internal set; }

        public bool Cancel { get; set; }
    }

    internal class SendRequestCompleteArgs : Dynamic
    {
        public SocketManager SocketManager { get; internal set; }

        public Message Request { get; internal set; }

        public TransportAddress Address { get; internal set; }

        public int Attempt { get; internal set; }

        public int MaxAttempts { get; internal set; }

        public TransportAddress TurnRelay { get; internal set; }
    }

    internal class SendRequestFailureArgs
    {
        public string CandidatePairId { get; internal set; }

        public TransportAddress Address { get; internal set; }

        public TransportAddress TurnRelay { get; internal set; }

        public Error Error { get; internal set; }
    }

    internal class SendRequestSuccessArgs
    {
        public ScheduledItem Item { get; set; }

        public Message Response { get; internal set; }

        public TransportAddress RemoteAddress { get; internal set; }

        public bool Relayed { get; set; }

        /// <summary>
        /// Used to calculate the RTT for a request-response datagram socket exchange.
        /// </summary>
        public long RequestDispatchTimestamp { get; set; }
    }

    internal class SendResponseArgs
    {
        public Message Response { get; set; }

        public TransportAddress Address { get; set; }

        public TransportAddress TurnRelay { get; set; }

        public Action1<SendResponseSuccessArgs> OnSuccess { get; set; }

        public Action1<SendResponseFailureArgs> OnFailure { get; set; }

        public Action1<SendResponseCompleteArgs> OnComplete { get; set; }

        public SendResponseArgs(Message response, TransportAddress address)
        {
            if (response == null)
            {
                throw new Exception("response cannot be null.");
            }
            else if (address == null)
            {
                throw new Exception("address cannot be null.");
            }
            this.Response = response;
            this.Address = address;
        }
    }

    internal class SendResponseCompleteArgs : Dynamic
    {
        public Message Response { get; internal set; }

        public TransportAddress Address { get; internal set; }

        public TransportAddress TurnRelay { get; internal set; }
    }

    internal class SendResponseFailureArgs : Dynamic
    {
        public Message Response { get; internal set; }

        public TransportAddress Address { get; internal set; }

        public TransportAddress TurnRelay { get; internal set; }

        public Exception Exception { get; internal set; }
    }

    internal class SendResponseSuccessArgs : Dynamic
    {
        public Message Response { get; internal set; }

        public TransportAddress Address { get; internal set; }

        public TransportAddress TurnRelay { get; internal set; }
    }
}
