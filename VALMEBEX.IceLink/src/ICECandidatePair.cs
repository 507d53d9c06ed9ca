/*
 * Pairs a local candidate with a remote one, derives the pair priority from both candidates'
 * priorities, and builds the authenticated STUN binding requests used as connectivity checks.
 * StartKeepAlive launches a background loop that sends one such request per pass through the local
 * UDP candidate's message broker. For relayed local candidates, the loop also refreshes the
 * allocation and extends the remote's permission every fifteenth pass. KeepAliveActive,
 * KeepAliveStopped and KeepAliveThreadExited, set under KeepAliveLock, coordinate that loop with
 * StopKeepAlive, which wakes the loop and waits for it to finish. Relay refresh and permission
 * failures reach the local candidate's OnRelayFailure unless the pair is stopping or closing.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX.IceLink
{
    internal class ICECandidatePair
    {
        #region Fields

        private ManagedThread KeepAliveThread;

        /// <summary>
        /// Cleared by NotifyDataSent and set again after each KeepAlive pass; it only decides
        /// whether KeepAlive logs its debug line, and the binding request is sent either way.
        /// </summary>
        private volatile bool NeedsKeepAlive = true;

        private volatile bool KeepAliveActive;

        /// <summary>
        /// Set by the first StopKeepAlive and never cleared, so a stopped pair cannot start a new
        /// loop.
        /// </summary>
        private volatile bool KeepAliveStopped;

        /// <summary>
        /// Set as the loop thread's last act, after the stop callback has run; StopKeepAlive spins
        /// until it turns true.
        /// </summary>
        private volatile bool KeepAliveThreadExited;

        private ManagedCondition KeepAliveLock = new ManagedCondition();

        /// <summary>
        /// Number of relayed keep-alive passes between refresh and permission checks;
        /// StartKeepAlive sets it to 15.
        /// </summary>
        private int RefreshEvery;

        /// <summary>
        /// Milliseconds from GetTimestamp. It starts at 0, which makes PermissionIsExpiring true at
        /// the first check, so a permission is requested on the fifteenth pass.
        /// </summary>
        private long PermissionExpiresTimestamp;

        /// <summary>
        /// Callback handed to a StopKeepAlive that found a running loop; the loop thread runs it
        /// after leaving its loop.
        /// </summary>
        private CallbackState StopKeepAliveCallbackState;

        private int RefreshCounter;

        /// <summary>
        /// DateTime ticks are 100 ns, so 10000 ticks make one millisecond.
        /// </summary>
        private const int TicksPerMillisecond = 10000;

        private const int MillisecondsPerSecond = 1000;

        private const int SecondsPerMinute = 60;

        #endregion

        #region Constructors

        public ICECandidatePair
        (
            ICECandidate localCandidate,
            ICECandidate remoteCandidate
        )
        {
            LocalCandidate = localCandidate;
            RemoteCandidate = remoteCandidate;
        }

        #endregion

        #region Properties

        public ICECandidate LocalCandidate { get; private set; }

        public ICECandidate RemoteCandidate { get; private set; }

        public long Priority { get; set; }

        /// <summary>
        /// Concatenates the two candidates' foundations, so pairs with matching local and matching
        /// remote foundations share one.
        /// </summary>
        public string Foundation { get { return LocalCandidate.Foundation + RemoteCandidate.Foundation; } }

        public ICECandidatePairState State { get; set; }

        public bool UseCandidateReceived { get; set; }

        public ICECandidatePair ValidPair { get; set; }

        public bool Nominated { get; set; }

        public bool Valid { get; set; }

        public int KeepAliveInterval { get; set; }

        #endregion

        #region Methods

        public override string ToString()
        {
            try
            {
                // If either candidate's ToString throws, falls back to the raw addresses and
                // ports.
                return string.Format("{0} | {1} with priority {2}", LocalCandidate.ToString(), RemoteCandidate.ToString(), Priority.ToString());
            }
            catch (Exception)
            {
                return string.Format("{0}:{1} | {2}:{3} with priority {4}", LocalCandidate.IPAddress, LocalCandidate.Port.ToString(), RemoteCandidate.IPAddress, RemoteCandidate.Port.ToString(), Priority.ToString());
            }
        }

        /// <summary>
        /// Equals compares candidates, and the hash combines the candidates' hashes to match.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return (LocalCandidate.GetHashCode() * 397) ^ RemoteCandidate.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            // Equality depends only on the two candidates, not on priority or state; null or an
            // object of another type is unequal.
            ICECandidatePair candidatePair = obj as ICECandidatePair;
            if (candidatePair == null)
            {
                return false;
            }

            return candidatePair.LocalCandidate.Equals(LocalCandidate) && candidatePair.RemoteCandidate.Equals(RemoteCandidate);
        }

        public void AssignPriority
        (
            ICEAgentRole role
        )
        {
            // G is the controlling side's candidate priority and D the controlled side's, so both
            // agents reach the same value. For example, G 100 and D 50 give 4294967296*50 + 2*100
            // + 1 = 214748365001.
            long G, D;
            if (role == ICEAgentRole.Controlling)
            {
                G = LocalCandidate.Priority;
                D = RemoteCandidate.Priority;
            }
            else
            {
                G = RemoteCandidate.Priority;
                D = LocalCandidate.Priority;
            }
            Priority =
                (0x100000000L * MathAssistant.Min(G, D))
                + (2L * MathAssistant.Max(G, D))
                + (G > D ? 1 : 0);
        }

        public STUNBindingRequest CreateBindingRequest()
        {
            // Both credentials come from the remote candidate; if either is missing, the warning
            // names which one and callers get null.
            if (RemoteCandidate.Username == null || RemoteCandidate.Password == null)
            {
                if (RemoteCandidate.Username == null && RemoteCandidate.Password == null)
                {
                    Log.Warn("Could not create binding request. Remote candidate username and password were null.");
                }
                else if (RemoteCandidate.Username == null)
                {
                    Log.Warn("Could not create binding request. Remote candidate username was null.");
                }
                else
                {
                    Log.Warn("Could not create binding request. Remote candidate password was null.");
                }
                return null;
            }

            STUNBindingRequest bindingRequest = new STUNBindingRequest();
            // The username is the remote username, a colon, then the local username.
            bindingRequest.SetUsername(
                new STUNUsernameAttribute(string.Format("{0}:{1}", RemoteCandidate.Username, LocalCandidate.Username))
            );

            //role conflict handling
            if (LocalCandidate.Role == ICEAgentRole.Controlling)
            {
                // A controlling agent sends its tie-breaker and sets USE-CANDIDATE on every check
                // it builds; a controlled agent sends only its tie-breaker.
                bindingRequest.SetIceControlling(
                    new STUNIceControllingAttribute(LocalCandidate.TieBreaker)
                );
                bindingRequest.SetUseCandidate(
                    new STUNUseCandidateAttribute()
                );
            }
            else
            {
                bindingRequest.SetIceControlled(
                    new STUNIceControlledAttribute(LocalCandidate.TieBreaker)
                );
            }

            // Uses the peer-reflexive type preference with the local broker's preference; the cast
            // requires the local candidate to be a UDP candidate.
            bindingRequest.SetPriority(
                new STUNPriorityAttribute(ICECandidate.CalculatePriority(Candidate.PeerReflexiveTypePreference, ((ICEUdpCandidate)LocalCandidate).MessageBroker.LocalPreference, LocalCandidate.ComponentId))
            );
            // Integrity is keyed from the remote password, and the fingerprint is set after it.
            bindingRequest.SetMessageIntegrity(
                new STUNMessageIntegrityAttribute(STUN.CreateShortTermKey(RemoteCandidate.Password))
            );
            bindingRequest.SetFingerprint(
                new STUNFingerprintAttribute()
            );

            return bindingRequest;
        }

        public bool StartKeepAlive()
        {
            lock (KeepAliveLock)
            {
                // Starts at most one loop: not after any stop, not while a loop is running, and
                // not when the local candidate disables keep-alive threads; each of those cases
                // returns false.
                if (!KeepAliveStopped && !KeepAliveActive && !LocalCandidate.DisableKeepAliveThread)
                {
                    KeepAliveActive = true;
                    NeedsKeepAlive = true;
                    // Resets per-run state; the zero permission timestamp forces a permission
                    // request at the first relay check.
                    RefreshEvery = 15;
                    PermissionExpiresTimestamp = 0;
                    StopKeepAliveCallbackState = null;
                    KeepAliveThread = new ManagedThread(KeepAliveLoop);
                    KeepAliveThread.IsBackground = true;
                    KeepAliveThread.Start();
                    return true;
                }
            }

            return false;
        }

        public bool StopKeepAlive
        (
            CallbackState callbackState
        )
        {
            bool exitThread = false;
            lock (KeepAliveLock)
            {
                // Marks the pair stopped even when no loop is running; only a running loop takes
                // over the callback.
                KeepAliveStopped = true;
                if (KeepAliveActive)
                {
                    StopKeepAliveCallbackState = callbackState;
                    KeepAliveActive = false;
                    exitThread = true;
                    // Wakes a loop waiting in Halt so it sees KeepAliveActive false and exits
                    // without waiting out its interval.
                    KeepAliveLock.Pulse();
                }
            }

            //can't lock here
            if (exitThread)
            {
                // The loop takes KeepAliveLock on each pass, so spinning here while holding the
                // lock could keep it from reaching KeepAliveThreadExited. The method returns true
                // only after the loop and its callback have finished.
                while (!KeepAliveThreadExited)
                {
                    ManagedThread.Sleep(1);
                }
                return true;
            }
            else
            {
                // With no loop to stop, the callback runs at once on the caller's thread and the
                // result is false.
                if (callbackState != null)
                {
                    callbackState.Execute();
                }
                return false;
            }
        }

        public void NotifyDataSent()
        {
            // Only suppresses the debug message of the next keep-alive pass.
            lock (KeepAliveLock)
            {
                NeedsKeepAlive = false;
            }
        }

        private void KeepAliveLoop(ManagedThread thread)
        {
            // KeepAlive runs outside the lock. The wait is at least 1000 ms, so an unset or
            // smaller KeepAliveInterval becomes one second.
            while (KeepAliveActive)
            {
                thread.LoopBegin();

                KeepAlive();

                lock (KeepAliveLock)
                {
                    // Rechecked under the lock because a stop during KeepAlive has already pulsed;
                    // waiting anyway would take the full interval before the loop noticed.
                    if (KeepAliveActive)
                    {
                        KeepAliveLock.Halt(Math.Max(KeepAliveInterval, MillisecondsPerSecond));
                    }
                }

                thread.LoopEnd();
            }

            // The stop callback runs on this thread before KeepAliveThreadExited is set, so
            // StopKeepAlive returns only after it completes.
            CallbackState stopKeepAliveCallbackState = StopKeepAliveCallbackState;
            if (stopKeepAliveCallbackState != null)
            {
                stopKeepAliveCallbackState.Execute();
            }

            KeepAliveThreadExited = true;
        }

        private void CreatePermissionFailure
        (
            ICECreatePermissionFailureArgs e
        )
        {
            // Failures after a stop, or while the local candidate is closing, are logged nowhere
            // and not reported.
            if (KeepAliveActive && !LocalCandidate.Closing)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.Warn(string.Format("Could not extend {0} | {1} permission for stream {2}.", LocalCandidate.ToString(), RemoteCandidate.ToString(), LocalCandidate.MediaStreamIndex.ToString()), e.Exception);
                }
                LocalCandidate.OnRelayFailure(this);
            }
        }

        private void CreatePermissionSuccess
        (
            ICECreatePermissionSuccessArgs e
        )
        {
            // A successful permission counts as valid for five minutes from now.
            UpdatePermissionExpiresTimestamp();

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Extended {0} | {1} permission for stream {2}.", LocalCandidate.ToString(), RemoteCandidate.ToString(), LocalCandidate.MediaStreamIndex.ToString());
            }
        }

        private void RefreshFailure
        (
            ICERefreshFailureArgs e
        )
        {
            if (KeepAliveActive && !LocalCandidate.Closing)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.Warn(string.Format("Could not refresh {0} for stream {1}.", LocalCandidate.ToString(), LocalCandidate.MediaStreamIndex.ToString()), e.Exception);
                }
                LocalCandidate.OnRelayFailure(this);
            }
        }

        private void RefreshSuccess
        (
            ICERefreshSuccessArgs e
        )
        {
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Refreshed {0} for stream {1}.", LocalCandidate.ToString(), LocalCandidate.MediaStreamIndex.ToString());
            }
        }

        private long GetTimestamp()
        {
            // Milliseconds since DateTime's epoch in UTC, used for the permission timer.
            return DateTime.UtcNow.Ticks / TicksPerMillisecond;
        }

        private void UpdatePermissionExpiresTimestamp()
        {
            // Five minutes ahead: 5 * 60 * 1000 = 300000 ms.
            PermissionExpiresTimestamp = GetTimestamp() + 5 * SecondsPerMinute * MillisecondsPerSecond;
        }

        private bool PermissionIsExpiring()
        {
            // Expiring means within the last minute. With expiry at T, this turns true once now
            // passes T - 60000 ms, four minutes after the last success.
            int msBeforeToRefresh = 1 * SecondsPerMinute * MillisecondsPerSecond;
            long timestampToExpire = PermissionExpiresTimestamp - msBeforeToRefresh;

            return GetTimestamp() > timestampToExpire;
        }

        public void KeepAlive()
        {
            ICEUdpRelayedCandidate localRelayCandidate = LocalCandidate as ICEUdpRelayedCandidate;
            // A fresh binding request is built on every pass and sent with up to three attempts.
            STUNBindingRequest bindingRequest = CreateBindingRequest();

            if (NeedsKeepAlive)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Keeping {0} alive for {1} stream.", ToString(), LocalCandidate.SdpMediaType);
                }
            }

            TransportAddress serverAddress = null;
            // For a relayed local candidate, the request goes via its relay server address.
            if (localRelayCandidate != null)
            {
                serverAddress = localRelayCandidate.ServerAddress;
            }

            ICESendRequestArgs requestArgs = new ICESendRequestArgs(bindingRequest, RemoteCandidate)
            {
                TurnRelay = serverAddress,
                MaxAttempts = 3
            };
            ((ICEUdpCandidate)LocalCandidate).MessageBroker.SendRequest(requestArgs);

            if (localRelayCandidate != null)
            {
                // Counts relayed passes; at 15, which is at least 15 seconds given the one-second
                // minimum wait, the counter resets and the allocation refresh and remote
                // permission are checked.
                RefreshCounter++;
                if (RefreshCounter == RefreshEvery)
                {
                    RefreshCounter = 0;
                    if (localRelayCandidate.NeedsRefresh())
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.DebugFormat("Refreshing {0} for stream {1}...", LocalCandidate.ToString(), LocalCandidate.MediaStreamIndex.ToString());
                        }
                        localRelayCandidate.Refresh(new ICERefreshArgs()
                        {
                            OnFailure = RefreshFailure,
                            OnSuccess = RefreshSuccess
                        });
                    }
                    if (PermissionIsExpiring())
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.DebugFormat("Extending {0} | {1} permission for stream {2}...", LocalCandidate.ToString(), RemoteCandidate.ToString(), LocalCandidate.MediaStreamIndex.ToString());
                        }
                        localRelayCandidate.CreatePermission(new ICECreatePermissionArgs(RemoteCandidate)
                        {
                            OnFailure = CreatePermissionFailure,
                            OnSuccess = CreatePermissionSuccess
                        });
                    }
                }
            }

            // Re-armed so the next pass logs again unless NotifyDataSent clears it first.
            NeedsKeepAlive = true;
        }

        #endregion
    }
}
