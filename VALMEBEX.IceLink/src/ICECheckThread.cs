using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Runs the connectivity checks of one agent (RFC 5245 section 5.8): every Ta it takes the next
    /// waiting pair from the agent, sends a binding request on the pair's local candidate and
    /// processes the result. Retransmits follow the broker's backoff. A success makes the pair
    /// valid (learning a peer-reflexive local candidate if the mapped address is new) and, with
    /// USE-CANDIDATE sent (controlling) or received (controlled), nominated.
    /// </summary>
    internal class ICECheckThread
    {
        /// <summary>
        /// The pacing interval Ta in milliseconds.
        /// </summary>
        private const int Ta = 20;

        /// <summary>
        /// Sends of one check, including retransmits, before it fails.
        /// </summary>
        private const int MaxAttempts = 6;

        private ManagedThread Thread;
        private ManagedCondition ThreadLock = new ManagedCondition();
        private volatile bool Active;
        private object StartLock = new object();

        public ICECheckThread(ICEAgentRole role, int keepAliveInterval, EmptyFunction<ICECandidatePair> getWaitingCandidatePair, EmptyAction concludeProcessing)
        {
            Role = role;
            KeepAliveInterval = keepAliveInterval;
            GetWaitingCandidatePair = getWaitingCandidatePair;
            ConcludeProcessing = concludeProcessing;
        }

        public ICEAgentRole Role { get; private set; }

        /// <summary>
        /// Given to the valid pairs that checks create, for their keep-alives.
        /// </summary>
        public int KeepAliveInterval { get; private set; }

        private EmptyFunction<ICECandidatePair> GetWaitingCandidatePair;

        private EmptyAction ConcludeProcessing;

        public void Start()
        {
            lock (StartLock)
            {
                if (Active)
                {
                    return;
                }
                Active = true;
                Thread = new ManagedThread(Loop);
                Thread.IsBackground = true;
                Thread.Start();
            }
        }

        public void Stop()
        {
            lock (StartLock)
            {
                Active = false;
            }
            lock (ThreadLock)
            {
                ThreadLock.Pulse();
            }
        }

        private void Loop(ManagedThread thread)
        {
            while (Active)
            {
                thread.LoopBegin();
                try
                {
                    ICECandidatePair candidatePair = GetWaitingCandidatePair();
                    if (candidatePair != null)
                    {
                        SendCheck(candidatePair);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Could not send connectivity check.", ex);
                }
                lock (ThreadLock)
                {
                    if (Active)
                    {
                        ThreadLock.Halt(Ta);
                    }
                }
                thread.LoopEnd();
            }
        }

        private void SendCheck(ICECandidatePair candidatePair)
        {
            candidatePair.State = ICECandidatePairState.InProgress;
            STUNBindingRequest request = candidatePair.CreateBindingRequest();
            ICEUdpCandidate localCandidate = candidatePair.LocalCandidate as ICEUdpCandidate;
            if (request == null || localCandidate == null || localCandidate.MessageBroker == null)
            {
                candidatePair.State = ICECandidatePairState.Failed;
                return;
            }

            TransportAddress turnRelay = null;
            if (localCandidate is ICEUdpRelayedCandidate)
            {
                turnRelay = ((ICEUdpRelayedCandidate)localCandidate).ServerAddress;
                // The relay forwards nothing to a peer without a permission, so one goes ahead of the checks.
                ((ICEUdpRelayedCandidate)localCandidate).CreatePermission(new ICECreatePermissionArgs(candidatePair.RemoteCandidate));
            }

            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Sending connectivity check {0} for {1} stream.", candidatePair.ToString(), localCandidate.SdpMediaType);
            }

            ICESendRequestArgs sendRequestArgs = new ICESendRequestArgs(request, candidatePair.RemoteCandidate)
            {
                TurnRelay = turnRelay,
                MaxAttempts = MaxAttempts,
                OnSuccess = new SingleAction<ICESendRequestSuccessArgs>(CheckSuccess),
                OnFailure = new SingleAction<ICESendRequestFailureArgs>(CheckFailure)
            };
            sendRequestArgs.SetDynamicValue(CandidatePairKey, candidatePair);
            localCandidate.MessageBroker.SendRequest(sendRequestArgs);
        }

        private const string CandidatePairKey = "fm.icelink.icecheckthread.candidatepair";

        private void CheckFailure(ICESendRequestFailureArgs e)
        {
            ICECandidatePair candidatePair = (ICECandidatePair)e.GetDynamicValue(CandidatePairKey);
            e.UnsetDynamicValue(CandidatePairKey);
            if (candidatePair.State == ICECandidatePairState.InProgress)
            {
                candidatePair.State = ICECandidatePairState.Failed;
            }
            if (Log.IsDebugEnabled)
            {
                Log.DebugFormat("Connectivity check {0} failed. {1}", candidatePair.ToString(), (e.Exception == null) ? string.Empty : e.Exception.Message);
            }
            ConcludeProcessing();
        }

        private void CheckSuccess(ICESendRequestSuccessArgs e)
        {
            ICECandidatePair candidatePair = (ICECandidatePair)e.GetDynamicValue(CandidatePairKey);
            e.UnsetDynamicValue(CandidatePairKey);
            ICECandidate localCandidate = candidatePair.LocalCandidate;
            ICECandidate remoteCandidate = candidatePair.RemoteCandidate;

            // The response must come from the address the check was sent to (RFC 5245 7.1.3.1).
            if (!(e.RemoteAddress.IPAddress == remoteCandidate.IPAddress && e.RemoteAddress.Port == remoteCandidate.Port))
            {
                candidatePair.State = ICECandidatePairState.Failed;
                ConcludeProcessing();
                return;
            }

            // The mapped address names the local candidate of the valid pair. A new address is a
            // peer-reflexive candidate learned from this check.
            ICECandidate validLocalCandidate = localCandidate;
            STUNXorMappedAddressAttribute mappedAddress = e.Response.GetXorMappedAddress();
            if (mappedAddress != null && !(localCandidate is ICEUdpRelayedCandidate) && !(mappedAddress.IPAddress == localCandidate.IPAddress && mappedAddress.Port == localCandidate.Port))
            {
                validLocalCandidate = localCandidate.FindMatchingLocalCandidate(mappedAddress.IPAddress, mappedAddress.Port);
                if (validLocalCandidate == null)
                {
                    ICEUdpPeerReflexiveCandidate peerReflexiveCandidate = new ICEUdpPeerReflexiveCandidate(mappedAddress.IPAddress, mappedAddress.Port, localCandidate.ComponentId, localCandidate.SdpMediaType, localCandidate.MediaStreamIndex, (ICEUdpCandidate)localCandidate);
                    peerReflexiveCandidate.Priority = e.Request.GetPriority().Priority;
                    localCandidate.RaiseLearnedCandidate(peerReflexiveCandidate);
                    validLocalCandidate = peerReflexiveCandidate;
                }
            }

            ICECandidatePair validPair = candidatePair;
            if (validLocalCandidate != localCandidate)
            {
                validPair = new ICECandidatePair(validLocalCandidate, remoteCandidate);
                validPair.KeepAliveInterval = KeepAliveInterval;
                validPair.AssignPriority(Role);
                ICECandidatePair existingPair = localCandidate.FindMatchingCandidatePair(validPair);
                if (existingPair != null)
                {
                    validPair = existingPair;
                }
            }

            validPair.Valid = true;
            candidatePair.ValidPair = validPair;
            candidatePair.State = ICECandidatePairState.Succeeded;
            localCandidate.OnValidPairFound(validPair);

            // Aggressive nomination: the controlling agent puts USE-CANDIDATE in every check, and
            // the controlled agent nominates a pair once the peer has sent it.
            if (localCandidate.Role == ICEAgentRole.Controlling || candidatePair.UseCandidateReceived)
            {
                validPair.Nominated = true;
                localCandidate.OnNominatedPairFound();
            }

            ConcludeProcessing();
        }
    }
}
