/*
 * Holds a TURN relayed UDP candidate and runs the three signed requests its allocation needs:
 * Refresh to extend it, a zero-lifetime Refresh to release it, and CreatePermission to open it to
 * a remote IP. Each public entry point starts at attempt 0 and builds a request from the stored
 * TURN username, realm, password and current nonce. It then hands that request to the shared
 * message broker together with this class's success and failure handlers. The caller's args travel
 * on the send args under a fixed key and are read back in those handlers. Failure handlers retry
 * on a stale nonce or a server error until attempt 3, and otherwise report once. Expires is set
 * from the allocation lifetime, moved forward by each successful refresh, and drives NeedsRefresh.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICEUdpRelayedCandidate : ICEUdpCandidate
    {
        /// <summary>
        /// lifetime is in seconds from now. serverAddress is the TURN server that every later
        /// request is sent to, and the three TURN credentials build the long-term key used to sign
        /// each request.
        /// </summary>
        public ICEUdpRelayedCandidate(
            String ipAddress,
            Int32 port,
            Int32 componentId,
            String sdpMediaType,
            Int32 mediaStreamIndex,
            ICEUdpCandidate baseCandidate,
            TransportAddress mappedAddress,
            TransportAddress serverAddress,
            Int32 lifetime,
            String turnUsername,
            String turnRealm,
            String turnPassword,
            String nonce)
            : base(
                ipAddress,
                port,
                componentId,
                sdpMediaType,
                mediaStreamIndex)
        {
            UpdateFromBaseCandidate(this);
            MappedAddress = mappedAddress;
            ServerAddress = serverAddress;
            TurnUsername = turnUsername;
            TurnRealm = turnRealm;
            TurnPassword = turnPassword;
            // A null nonce becomes empty, so the nonce attribute is always built from a string.
            Nonce = nonce ?? String.Empty;

            if (baseCandidate != null)
            {
                // The relay shares its base candidate's message broker, which every request method
                // below sends through.
                MessageBroker = baseCandidate.MessageBroker;
                if (baseCandidate is ICEUdpHostCandidate)
                {
                    ICEUdpHostCandidate baseCandidateHost = (ICEUdpHostCandidate)baseCandidate;
                    baseCandidateHost.RelayedCandidate = this;
                    // Priority uses the relay type preference with the host's local preference,
                    // and the host is pointed back at this relay. Only a host base causes either
                    // step.
                    SetPriority(Candidate.RelayTypePreference, baseCandidateHost.LocalPreference);
                }
            }

            // Example: a lifetime of 600 gives Expires ten minutes after now in UTC, so
            // NeedsRefresh turns true one minute before that.
            Expires = DateTime.UtcNow.AddSeconds(lifetime);
        }

        /// <summary>
        /// Target of every refresh, deallocate and CreatePermission request, and the value that
        /// GetServerAddress reports.
        /// </summary>
        public TransportAddress ServerAddress
        {
            get;
            private set;
        }

        public override TransportAddress GetServerAddress()
        {
            return ServerAddress;
        }

        public TransportAddress MappedAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Together with TurnRealm and TurnPassword, passed to STUN.CreateLongTermKey for each
        /// request's message-integrity key, and also sent as the username attribute.
        /// </summary>
        public String TurnUsername
        {
            get;
            private set;
        }

        public String TurnRealm
        {
            get;
            private set;
        }

        public String TurnPassword
        {
            get;
            private set;
        }

        /// <summary>
        /// Starts a refresh at attempt 0. refreshArgs must be non-null because the handlers read
        /// its callbacks; the outcome arrives only through those callbacks, with OnComplete raised
        /// after either OnSuccess or OnFailure.
        /// </summary>
        public void Refresh(ICERefreshArgs refreshArgs)
        {
            Refresh(refreshArgs, 0);
        }

        /// <summary>
        /// Key under which the caller's refresh args ride on the send args, so that RefreshSuccess
        /// and RefreshFailure can recover them.
        /// </summary>
        private static readonly string RefreshArgsKey = "fm.icelink.iceudprelayedcandidate.refreshargs";

        /// <summary>
        /// Each attempt builds a fresh request that reads Nonce at that moment, so a nonce stored
        /// by RefreshFailure is used on the retry.
        /// </summary>
        private void Refresh(ICERefreshArgs refreshArgs, Int32 attempt)
        {
            STUNRefreshRequest request = new STUNRefreshRequest();
            request.SetUsername(new STUNUsernameAttribute(TurnUsername));
            request.SetRealm(new STUNRealmAttribute(TurnRealm));
            request.SetNonce(new STUNNonceAttribute(Nonce));
            request.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateLongTermKey(TurnUsername, TurnRealm, TurnPassword)));

            // MaxAttempts is 7, but RefreshFailure stops retrying once a failed attempt number
            // reaches 3.
            ICESendRequestArgs sendRequestArgs = new ICESendRequestArgs(request, ServerAddress)
            {
                Attempt = attempt,
                MaxAttempts = 7,
                OnSuccess = RefreshSuccess,
                OnFailure = RefreshFailure
            };
            sendRequestArgs.SetDynamicValue(RefreshArgsKey, refreshArgs);

            MessageBroker.SendRequest(sendRequestArgs);
        }

        private void RefreshSuccess(ICESendRequestSuccessArgs e)
        {
            // Discarded packets are only logged; they do not fail the refresh.
            if (e.DiscardedPacketCount > 0 && Log.IsWarnEnabled)
            {
                Log.WarnFormat("{0} packets discarded while refreshing {1}.", e.DiscardedPacketCount.ToString(), ToString());
            }

            STUNLifetimeAttribute lifetimeAttribute = e.Response.GetLifetime();
            // If the response has no lifetime attribute, Expires keeps its old value, so
            // NeedsRefresh can report true again soon.
            if (lifetimeAttribute != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Allocation extended by {0} seconds for {1}.", lifetimeAttribute.Lifetime.ToString(), ToString());
                }
                Expires = DateTime.UtcNow.AddSeconds(lifetimeAttribute.Lifetime);
            }

            ICERefreshArgs args = (ICERefreshArgs)e.GetDynamicValue(RefreshArgsKey);
            RaiseRefreshSuccess(args);
            RaiseRefreshComplete(args);
        }

        private void RefreshFailure(ICESendRequestFailureArgs e)
        {
            ICERefreshArgs args = (ICERefreshArgs)e.GetDynamicValue(RefreshArgsKey);
            // Attempts count from 0. Failures on attempts 0, 1 and 2 may retry, and a failure on
            // attempt 3 or later is final; for example, four stale-nonce rejections in a row end
            // in OnFailure.
            if (e.Attempt >= 3)
            {
                RaiseRefreshFailure(args, new Exception(String.Format("Refresh request failed for {0} after several attempts. {1}", ToString(), e.Exception.Message), e.Exception));
                RaiseRefreshComplete(args);
            }
            else
            {
                // A stale nonce carries the server's new nonce. Storing it in Nonce makes the next
                // attempt send it, after a 20 ms pause on this thread.
                if (e.Exception is STUNStaleNonceException)
                {
                    STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
                    Nonce = staleNonceException.Nonce.Value;
                    ManagedThread.Sleep(20);
                }
                else if (e.Exception is STUNServerErrorException)
                {
                    //give it a bit of time and retry
                    ManagedThread.Sleep(20);
                }
                else
                {
                    // Any other error is final at once, with no retry.
                    RaiseRefreshFailure(args, new Exception(String.Format("Refresh request failed for {0}. {1}", ToString(), e.Exception.Message), e.Exception));
                    RaiseRefreshComplete(args);
                    return;
                }
                // Only the stale-nonce and server-error branches reach this line, and they resend
                // with the attempt number one higher.
                Refresh(args, e.Attempt + 1);
            }
        }

        /// <summary>
        /// Each raise helper skips a null callback and passes the caller's DynamicProperties along,
        /// so the caller can match the result to its request.
        /// </summary>
        private void RaiseRefreshSuccess(ICERefreshArgs args)
        {
            if (args.OnSuccess != null)
            {
                args.OnSuccess(new ICERefreshSuccessArgs()
                {
                    DynamicProperties = args.DynamicProperties
                });
            }
        }

        private void RaiseRefreshFailure(ICERefreshArgs args, Exception exception)
        {
            if (args.OnFailure != null)
            {
                args.OnFailure(new ICERefreshFailureArgs()
                {
                    DynamicProperties = args.DynamicProperties,
                    Exception = exception
                });
            }
        }

        private void RaiseRefreshComplete(ICERefreshArgs args)
        {
            if (args.OnComplete != null)
            {
                args.OnComplete(new ICERefreshCompleteArgs()
                {
                    DynamicProperties = args.DynamicProperties
                });
            }
        }

        /// <summary>
        /// 600000000 ticks of 100 ns each make 60 seconds, so this is true from one minute before
        /// Expires. For example, Expires at 12:10:00 UTC gives true after 12:09:00.
        /// </summary>
        public bool NeedsRefresh()
        {
            return DateTime.UtcNow.Ticks > (Expires.Ticks - 600000000L);
        }

        /// <summary>
        /// Releases the allocation. A non-null callbackState runs on each ending path: success, an
        /// allocation that is already gone, a final failure, or any other error.
        /// </summary>
        public void Deallocate(CallbackState callbackState)
        {
            Deallocate(callbackState, 0);
        }

        private void Deallocate(CallbackState callbackState, Int32 attempt)
        {
            STUNRefreshRequest request = new STUNRefreshRequest();
            // In TURN, a Refresh with lifetime zero asks the server to delete the allocation
            // rather than extend it.
            request.SetLifetime(new STUNLifetimeAttribute(0));
            request.SetUsername(new STUNUsernameAttribute(TurnUsername));
            request.SetRealm(new STUNRealmAttribute(TurnRealm));
            request.SetNonce(new STUNNonceAttribute(Nonce));
            request.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateLongTermKey(TurnUsername, TurnRealm, TurnPassword)));

            ICESendRequestArgs sendRequestArgs = new ICESendRequestArgs(request, ServerAddress)
            {
                Attempt = attempt,
                MaxAttempts = 7,
                OnSuccess = DeallocateSuccess,
                OnFailure = DeallocateFailure
            };
            sendRequestArgs.SetDynamicValue(CallbackStateKey, callbackState);

            MessageBroker.SendRequest(sendRequestArgs);
        }

        /// <summary>
        /// Key under which the deallocate callback state rides on the send args.
        /// </summary>
        private static readonly string CallbackStateKey = "fm.icelink.callbackstate";

        private void DeallocateSuccess(ICESendRequestSuccessArgs e)
        {
            if (e.DiscardedPacketCount > 0 && Log.IsWarnEnabled)
            {
                Log.WarnFormat("{0} packets discarded while deallocating {1}.", e.DiscardedPacketCount.ToString(), ToString());
            }

            CallbackState callbackState = (CallbackState)e.GetDynamicValue(CallbackStateKey);
            e.UnsetDynamicValue(CallbackStateKey);
            if (callbackState != null)
            {
                callbackState.Execute();
            }
        }

        private void DeallocateFailure(ICESendRequestFailureArgs e)
        {
            CallbackState callbackState = (CallbackState)e.GetDynamicValue(CallbackStateKey);
            // The state is removed from the finished request's args; on a retry it is handed
            // directly to the next Deallocate call instead.
            e.UnsetDynamicValue(CallbackStateKey);
            if (e.Attempt >= 3)
            {
                if (Log.IsWarnEnabled)
                {
                    // A deallocation that keeps failing is only logged, not raised as an error.
                    // The callback still runs, so the caller is not left waiting.
                    Log.WarnFormat("Deallocate failed for {0} after several attempts. {1}", ToString(), e.Exception.Message);
                }
                if (callbackState != null)
                {
                    callbackState.Execute();
                }
            }
            else
            {
                if (e.Exception is STUNStaleNonceException)
                {
                    STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
                    Nonce = staleNonceException.Nonce.Value;
                    ManagedThread.Sleep(20);
                }
                else if (e.Exception is STUNServerErrorException)
                {
                    //give it a bit of time and retry
                    ManagedThread.Sleep(20);
                }
                else if (e.Exception is STUNAllocationMismatchException)
                {
                    //allocation wasn't there, so we can skip this step
                    if (callbackState != null)
                    {
                        callbackState.Execute();
                    }
                    return;
                }
                else
                {
                    // Other errors are logged at debug level only and end the deallocation as if
                    // it were done.
                    if (Log.IsDebugEnabled)
                    {
                        Log.DebugFormat("Deallocate failed for {0}. {1}", ToString(), e.Exception.Message);
                    }
                    if (callbackState != null)
                    {
                        callbackState.Execute();
                    }
                    return;
                }
                Deallocate(callbackState, e.Attempt + 1);
            }
        }

        /// <summary>
        /// Opens the relay to a remote IP. createPermissionArgs must be non-null and carry a
        /// RemoteAddress, and its callbacks report the outcome.
        /// </summary>
        public void CreatePermission(ICECreatePermissionArgs createPermissionArgs)
        {
            CreatePermission(createPermissionArgs, 0);
        }

        private static readonly string CreatePermissionArgsKey = "fm.icelink.iceudprelayedcandidate.createpermissionargs";

        private void CreatePermission(ICECreatePermissionArgs createPermissionArgs, Int32 attempt)
        {
            STUNCreatePermissionRequest request = new STUNCreatePermissionRequest();
            // Port 0 is sent because TURN permissions apply to an IP address whatever the port.
            // The transaction ID is passed because the XOR encoding of an IPv6 address uses it.
            request.SetXorPeerAddress(new STUNXorPeerAddressAttribute(createPermissionArgs.RemoteAddress.IPAddress, 0, request.TransactionId));
            request.SetUsername(new STUNUsernameAttribute(TurnUsername));
            request.SetRealm(new STUNRealmAttribute(TurnRealm));
            request.SetNonce(new STUNNonceAttribute(Nonce));
            request.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateLongTermKey(TurnUsername, TurnRealm, TurnPassword)));

            ICESendRequestArgs sendRequestArgs = new ICESendRequestArgs(request, ServerAddress)
            {
                Attempt = attempt,
                MaxAttempts = 7,
                OnSuccess = CreatePermissionSuccess,
                OnFailure = CreatePermissionFailure
            };
            sendRequestArgs.SetDynamicValue(CreatePermissionArgsKey, createPermissionArgs);

            MessageBroker.SendRequest(sendRequestArgs);
        }

        private void CreatePermissionSuccess(ICESendRequestSuccessArgs e)
        {
            if (e.DiscardedPacketCount > 0 && Log.IsWarnEnabled)
            {
                Log.WarnFormat("{0} packets discarded while creating permission for {1}.", e.DiscardedPacketCount.ToString(), ToString());
            }

            ICECreatePermissionArgs createPermissionArgs = (ICECreatePermissionArgs)e.GetDynamicValue(CreatePermissionArgsKey);
            RaiseCreatePermissionSuccess(createPermissionArgs);
            RaiseCreatePermissionComplete(createPermissionArgs);
        }

        private void CreatePermissionFailure(ICESendRequestFailureArgs e)
        {
            ICECreatePermissionArgs createPermissionArgs = (ICECreatePermissionArgs)e.GetDynamicValue(CreatePermissionArgsKey);
            if (e.Attempt >= 3)
            {
                RaiseCreatePermissionFailure(createPermissionArgs, new Exception(String.Format("CreatePermission request failed for {0} after several attempts. {1}", ToString(), e.Exception.Message), e.Exception));
                RaiseCreatePermissionComplete(createPermissionArgs);
            }
            else
            {
                // Unlike refresh and deallocate, both retry branches here resend with no pause.
                if (e.Exception is STUNStaleNonceException)
                {
                    STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
                    Nonce = staleNonceException.Nonce.Value;
                    //retry the request right away
                }
                else if (e.Exception is STUNServerErrorException)
                {
                    //retry the request right away
                }
                else
                {
                    RaiseCreatePermissionFailure(createPermissionArgs, new Exception(String.Format("CreatePermission request failed for {0}. {1}", ToString(), e.Exception.Message), e.Exception));
                    RaiseCreatePermissionComplete(createPermissionArgs);
                    return;
                }
                CreatePermission(createPermissionArgs, e.Attempt + 1);
            }
        }

        /// <summary>
        /// The permission helpers also pass RemoteAddress, so callbacks know which peer a result
        /// belongs to.
        /// </summary>
        private void RaiseCreatePermissionSuccess(ICECreatePermissionArgs args)
        {
            if (args.OnSuccess != null)
            {
                args.OnSuccess(new ICECreatePermissionSuccessArgs()
                {
                    RemoteAddress = args.RemoteAddress,
                    DynamicProperties = args.DynamicProperties
                });
            }
        }

        private void RaiseCreatePermissionFailure(ICECreatePermissionArgs args, Exception exception)
        {
            if (args.OnFailure != null)
            {
                args.OnFailure(new ICECreatePermissionFailureArgs()
                {
                    RemoteAddress = args.RemoteAddress,
                    DynamicProperties = args.DynamicProperties,
                    Exception = exception
                });
            }
        }

        private void RaiseCreatePermissionComplete(ICECreatePermissionArgs args)
        {
            if (args.OnComplete != null)
            {
                args.OnComplete(new ICECreatePermissionCompleteArgs()
                {
                    RemoteAddress = args.RemoteAddress,
                    DynamicProperties = args.DynamicProperties
                });
            }
        }

        /// <summary>
        /// Current server nonce, shared by all three request kinds. A stale-nonce reply to any one
        /// of them updates it for every later request.
        /// </summary>
        private String Nonce = String.Empty;
        /// <summary>
        /// UTC expiry of the allocation, read by NeedsRefresh.
        /// </summary>
        private DateTime Expires;
    }
}
