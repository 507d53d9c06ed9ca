/*
 * Keeps a TURN relayed candidate allocated on a server reached over TCP, and asks that server for
 * permissions toward peers. Refresh, Deallocate and CreatePermission each build a
 * long-term-credential STUN request from the stored username, realm, password and nonce. Each
 * sends it through the MessageBroker taken from the base candidate and handles the outcome in
 * paired success and failure callbacks. A failure carrying a new nonce, or a server error, is
 * retried with the attempt count raised by one until attempt 3; any other failure ends the
 * operation. The Nonce and Expires fields are state that these callbacks update.
 */
using System;

namespace VALMEBEX.IceLink
{
    internal class ICETcpRelayedCandidate : ICETcpCandidate
    {
        /// <summary>
        /// Key under which the caller's ICECreatePermissionArgs ride on the outgoing request args,
        /// so the success and failure callbacks can recover them.
        /// </summary>
        private string CreatePermissionArgsKey = "fm.icelink.icetcprelayedcandidate.createpermissionargs";

        #region Base
        
        public ICETcpRelayedCandidate(string ipAddress, int port, int componentId, string sdpMediaType, int mediaStreamIndex, ICETcpCandidate baseCandidate, TransportAddress mappedAddress, TransportAddress serverAddress, int lifetime, string turnUsername, string turnRealm, string turnPassword, string nonce)
            : base(ipAddress, port, componentId, sdpMediaType, mediaStreamIndex)
        {
            UpdateFromBaseCandidate(this);
            MappedAddress = mappedAddress;
            ServerAddress = serverAddress;
            TurnUsername = turnUsername;
            TurnRealm = turnRealm;
            TurnPassword = turnPassword;
            // A null nonce becomes empty so every request's nonce attribute gets a string; a
            // stale-nonce reply later replaces it.
            Nonce = (nonce == null) ? string.Empty : nonce;
            if (baseCandidate != null)
            {
                // Every request goes out over the base candidate's broker; when baseCandidate is
                // null, MessageBroker is not assigned here.
                MessageBroker = baseCandidate.MessageBroker;
                if (baseCandidate is ICETcpHostCandidate)
                {
                    ICETcpHostCandidate htpc = (ICETcpHostCandidate)baseCandidate;
                    // Links the host candidate back to this relayed one, and the priority uses the
                    // relay type preference with the host's local preference; for other base types
                    // the priority is not set here.
                    htpc.RelayedCandidate = this;
                    SetPriority(VALMEBEX.IceLink.Candidate.RelayTypePreference, htpc.LocalPreference);
                }
            }

            // lifetime is in seconds; for example, 600 puts Expires ten minutes from now, and
            // Refresh compares against that time.
            Expires = DateTime.UtcNow.AddSeconds(lifetime);
        }

        #endregion

        #region Address

        public TransportAddress ServerAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the server address.
        /// </summary>
        public override TransportAddress GetServerAddress()
        {
            return ServerAddress;
        }

        public TransportAddress MappedAddress
        {
            get;
            private set;
        }

        #endregion

        #region Auth

        public string TurnUsername
        {
            get;
            private set;
        }

        public string TurnRealm
        {
            get;
            private set;
        }

        public string TurnPassword
        {
            get;
            private set;
        }

        #endregion
        
        #region Refresh

        /// <summary>
        /// UTC time when the allocation lapses, set at construction and moved forward by each
        /// successful refresh whose response carries a lifetime.
        /// </summary>
        private DateTime Expires;

        /// <summary>
        /// Returns true only when a refresh request was sent, which happens once the allocation is
        /// within a minute of Expires or past it; otherwise it sends nothing and returns false.
        /// </summary>
        public bool Refresh()
        {
            return Refresh(0);
        }

        private bool Refresh(int attempt)
        {
            // 600000000 ticks of 100 ns each are 60 seconds, so with a lifetime of 600, calls
            // during the first 540 seconds return false.
            if (DateTime.UtcNow.Ticks > Expires.Ticks - 600000000L)
            {
                STUNRefreshRequest request = new STUNRefreshRequest();
                request.SetUsername(new STUNUsernameAttribute(TurnUsername));
                request.SetRealm(new STUNRealmAttribute(TurnRealm));
                request.SetNonce(new STUNNonceAttribute(Nonce));
                // The integrity key comes from username, realm and password together, while the
                // nonce is sent as stored, so a nonce updated by any operation here is used by the
                // next request.
                request.SetMessageIntegrity(new STUNMessageIntegrityAttribute(STUN.CreateLongTermKey(TurnUsername, TurnRealm, TurnPassword)));
                // MaxAttempts is handed to the broker; this class's own retry limit is the Attempt
                // check in RefreshFailure.
                MessageBroker.SendRequest(new ICESendRequestArgs(request, ServerAddress)
                {
                    Attempt = attempt,
                    MaxAttempts = 7,
                    OnSuccess = RefreshSuccess,
                    OnFailure = RefreshFailure
                });
                return true;
            }
            return false;
        }

        private void RefreshSuccess(ICESendRequestSuccessArgs e)
        {
            if (e.DiscardedPacketCount > 0 && Log.IsWarnEnabled)
            {
                Log.WarnFormat("{0} packets discarded while refreshing {1}.", new string[] { e.DiscardedPacketCount.ToString(), ToString() });
            }

            // A response without a lifetime leaves Expires unchanged, so the next Refresh call
            // sends again.
            STUNLifetimeAttribute lifetime = e.Response.GetLifetime();
            if (lifetime != null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Allocation extended by {0} seconds for {1}.", new string[] { lifetime.Lifetime.ToString(), ToString() });
                }
                // The new lifetime counts from when the response is handled, not from when the
                // request went out.
                Expires = DateTime.UtcNow.AddSeconds(lifetime.Lifetime);
            }
        }

        private void RefreshFailure(ICESendRequestFailureArgs e)
        {
            // Attempts count from 0, so this method sends a refresh at most four times before it
            // gives up with a warning.
            if (e.Attempt >= 3)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Refresh failed for {0} after several attempts. {1}", new string[] { ToString(), e.Exception.Message });
                }
                return;
            }

            // Only two errors are retried: a stale nonce, whose new value is stored for this and
            // every later request, and a server error. Anything else is logged and ends the
            // refresh.
            if (e.Exception is STUNStaleNonceException)
            {
                STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
                Nonce = staleNonceException.Nonce.Value;
            }
            else if (!(e.Exception is STUNServerErrorException))
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Refresh failed for {0}. {1}", new string[] { ToString(), e.Exception.Message });
                }
                return;
            }

            // Waits 20 ms on the calling thread before resending; the retry carries attempt + 1,
            // so the limit above is eventually reached.
            ManagedThread.Sleep(20);
            Refresh(e.Attempt + 1);
        }

        #endregion

        #region Deallocate

        /// <summary>
        /// Static key, shared by all instances, for storing the caller's CallbackState on
        /// deallocate request args.
        /// </summary>
        private static string CallbackStateKey = "fm.icelink.callbackstate";

        /// <summary>
        /// Releases the allocation by sending a refresh with lifetime 0. A non-null callbackState
        /// is executed once, when the outcome is final, on success or on failure.
        /// </summary>
        public void Deallocate(CallbackState callbackState)
        {
            Deallocate(callbackState, 0);
        }

        private void Deallocate(CallbackState callbackState, int attempt)
        {
            STUNRefreshRequest request = new STUNRefreshRequest();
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
            // The state rides on the request args so the callbacks get it back; each retry stores
            // it again on the new request.
            sendRequestArgs.SetDynamicValue(CallbackStateKey, callbackState);
            MessageBroker.SendRequest(sendRequestArgs);
        }

        private void DeallocateSuccess(ICESendRequestSuccessArgs e)
        {
            if (e.DiscardedPacketCount > 0 && Log.IsWarnEnabled)
            {
                Log.WarnFormat("{0} packets discarded while deallocating {1}.", new string[] { e.DiscardedPacketCount.ToString(), ToString() });
            }

            // The value is cleared from the args after reading and is executed only if the caller
            // supplied one.
            CallbackState callbackState = (CallbackState)e.GetDynamicValue(CallbackStateKey);
            e.UnsetDynamicValue(CallbackStateKey);
            if (callbackState != null)
            {
                callbackState.Execute();
            }
        }

        private void DeallocateFailure(ICESendRequestFailureArgs e)
        {
            // Read before the attempt check so that every failure path has it, including a retry,
            // which passes it into the new request.
            CallbackState callbackState = (CallbackState)e.GetDynamicValue(CallbackStateKey);
            e.UnsetDynamicValue(CallbackStateKey);

            if (e.Attempt >= 3)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("Deallocate failed for {0} after several attempts. {1}", new string[] { ToString(), e.Exception.Message });
                }
                if (callbackState != null)
                {
                    callbackState.Execute();
                }
                return;
            }

            // Same retry rule as Refresh: a stale nonce or a server error retries after 20 ms, and
            // anything else runs the callback and stops; this path logs at debug level only.
            if (e.Exception is STUNStaleNonceException)
            {
                STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
                Nonce = staleNonceException.Nonce.Value;
            }
            else if (!(e.Exception is STUNServerErrorException))
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("Deallocate failed for {0}. {1}", new string[] { ToString(), e.Exception.Message });
                }
                if (callbackState != null)
                {
                    callbackState.Execute();
                }
                return;
            }

            ManagedThread.Sleep(20);
            Deallocate(callbackState, e.Attempt + 1);
        }

        #endregion

        #region CreatePermission

        /// <summary>
        /// Current server nonce, shared by Refresh, Deallocate and CreatePermission; whichever
        /// operation receives a stale-nonce reply updates it for the others.
        /// </summary>
        private string Nonce = string.Empty;

        /// <summary>
        /// Asks the server to permit traffic from createPermissionArgs.RemoteAddress. The caller
        /// hears back through OnSuccess or OnFailure and then OnComplete, each only if set.
        /// </summary>
        public void CreatePermission(ICECreatePermissionArgs createPermissionArgs)
        {
            CreatePermission(createPermissionArgs, 0);
        }

        private void CreatePermission(ICECreatePermissionArgs createPermissionArgs, int attempt)
        {
            STUNCreatePermissionRequest request = new STUNCreatePermissionRequest();
            // Only the peer IP is used for a permission, so the port is 0; the transaction id is
            // passed because the XOR peer address encoding depends on it.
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
            // Stored under the instance key so the callbacks recover the same args object, with
            // its handlers and DynamicProperties.
            sendRequestArgs.SetDynamicValue(CreatePermissionArgsKey, createPermissionArgs);
            MessageBroker.SendRequest(sendRequestArgs);
        }

        private void CreatePermissionSuccess(ICESendRequestSuccessArgs e)
        {
            if (e.DiscardedPacketCount > 0 && Log.IsWarnEnabled)
            {
                Log.WarnFormat("{0} packets discarded while creating permission for {1}.", new string[] { e.DiscardedPacketCount.ToString(), ToString() });
            }

            ICECreatePermissionArgs createPermissionArgs = (ICECreatePermissionArgs)e.GetDynamicValue(CreatePermissionArgsKey);
            // Success is raised before complete.
            RaiseCreatePermissionSuccess(createPermissionArgs);
            RaiseCreatePermissionComplete(createPermissionArgs);
        }

        private void CreatePermissionFailure(ICESendRequestFailureArgs e)
        {
            ICECreatePermissionArgs createPermissionArgs = (ICECreatePermissionArgs)e.GetDynamicValue(CreatePermissionArgsKey);

            // The limit and the retry cases match Refresh, except that a retry here resends at
            // once with no sleep, and a final failure wraps the server error in a new Exception
            // with the original as its inner exception.
            if (e.Attempt >= 3)
            {
                RaiseCreatePermissionFailure(createPermissionArgs, new Exception(string.Format("CreatePermission request failed for {0} after several attempts. {1}", ToString(), e.Exception.Message), e.Exception));
                RaiseCreatePermissionComplete(createPermissionArgs);
                return;
            }

            if (e.Exception is STUNStaleNonceException)
            {
                STUNStaleNonceException staleNonceException = (STUNStaleNonceException)e.Exception;
                Nonce = staleNonceException.Nonce.Value;
            }
            else if (!(e.Exception is STUNServerErrorException))
            {
                RaiseCreatePermissionFailure(createPermissionArgs, new Exception(string.Format("CreatePermission request failed for {0}. {1}", ToString(), e.Exception.Message), e.Exception));
                RaiseCreatePermissionComplete(createPermissionArgs);
                return;
            }

            CreatePermission(createPermissionArgs, e.Attempt + 1);
        }

        /// <summary>
        /// Each Raise method copies RemoteAddress and DynamicProperties from the caller's args into
        /// a new event args object, and skips a null handler.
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

        /// <summary>
        /// The failure args also carry the wrapped exception built by CreatePermissionFailure.
        /// </summary>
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

        #endregion
    }
}
