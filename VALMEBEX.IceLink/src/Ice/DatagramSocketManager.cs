/*
 * Manages one UDP socket for ICE candidate gathering and for the traffic that follows. Start
 * builds the host candidate from the socket's local address, may raise it and any configured
 * public addresses of the same address family as server-reflexive candidates, and then starts the
 * receive loop. GatherLocalNonHostCandidates records the server's addresses as a fallback chain
 * and sends a TURN Allocate or STUN Binding request. Responses come back through the transaction
 * manager into DoProcessServerResponse, which raises relayed and reflexive candidates, retries,
 * moves to the next address, or finalises gathering. Each received datagram is unwrapped from a
 * TURN Data indication if needed, then routed as a transaction response, an incoming connectivity
 * check or application data, and DoListen re-arms the receive unless the state is Closed or
 * Failed. State, Error and Lock are shared with the base class, and Lock is passed into every
 * candidate created here.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.IceLink.Resiprocate;
using VALMEBEX.IceLink.Stun;
using VALMEBEX.IceLink.Stun.Turn;

namespace VALMEBEX.IceLink.Ice
{
    internal class DatagramSocketManager : SocketManager
    {
        /// <summary>
        /// Treats a missing socket the same as a closed one, so callers need only one check. The
        /// socket is read once into a local so the null test and the IsClosed read use the same
        /// instance.
        /// </summary>
        private bool SocketIsClosed
        {
            get
            {
                DatagramSocket socket = Socket;
                return socket == null ? true : socket.IsClosed;
            }
        }

        /// <summary>
        /// Maps each server IP address to the one after it in the server's IPAddresses array,
        /// forming a fallback chain. For addresses A, B, C it holds A→B and B→C; C has no entry, so
        /// a lookup from the last address fails and failover stops there. Later gathering calls
        /// overwrite entries but never clear them.
        /// </summary>
        private Dictionary<string, string> _OrderedIPAddresses = new Dictionary<string, string>();

        /// <summary>
        /// Protocol is assigned before the null check, but a null socket throws, so no manager
        /// exists without a socket.
        /// </summary>
        public DatagramSocketManager(object lockObject, DatagramSocket socket, TransactionManager manager)
            : base(lockObject, manager)
        {
            Protocol = ProtocolType.Udp;
            if (socket == null)
            {
                throw new Exception("Socket cannot be null.");
            }
            Socket = socket;
        }

        /// <param name="options">GatherOptions which determine how local candidates should be gathered.</param>
        /// <inheritdoc />
        public override bool Start(GatherOptions options)
        {
            // Assigned before the state check, so GatherOptions is replaced even when Start then
            // throws.
            GatherOptions = options;
            lock (Lock)
            {
                // Start can run only once: a manager already in Gathering or Complete is rejected
                // with an exception.
                if (State == IceGatheringState.Gathering || State == IceGatheringState.Complete)
                {
                    string msg = string.Format("Could not start Datagram Socket Manager {1}: it is in {0} state.", State.ToString(), Id);
                    _Log.Debug(msg);
                    throw new Exception(msg);
                }
                try
                {
                    // Host candidates do not come from a server, so the foundation gets a null
                    // server address and depends only on type, local IP and protocol.
                    string hostCandidateFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.Host, Socket.LocalIPAddress, null, Protocol);
                    // The host candidate sends STUN and application data through this manager's
                    // SendStunMessage and SendApplicationData, so checks and payloads on it go out
                    // on this socket.
                    Candidate hostCandidate = new Candidate(Lock
                        , hostCandidateFoundation
                        , Protocol
                        , Socket.LocalIPAddress
                        , Socket.LocalPort
                        , CandidateType.Host
                        ) {
                            AdapterSpeed = Socket.AdapterSpeed
                        , DispatchStunMessage = SendStunMessage
                        , DispatchApplicationData = SendApplicationData
                        , RelayProtocol = Protocol
                    };
                    // Stored even when it is not raised, because reflexive candidates use it as
                    // their base and unrelayed incoming traffic is attributed to it.
                    LocalHostCandidate = hostCandidate;

                    // Only the All policy exposes the host candidate to listeners; under other
                    // policies it still exists internally.
                    if (GatherOptions.Policy == IceGatherPolicy.All)
                    {
                        RaiseLocalCandidate(hostCandidate);
                    }

                    // Caller-supplied public addresses become server-reflexive candidates without
                    // contacting any STUN server. Under the Relay policy they are skipped.
                    if (options.PublicIPAddresses != null
                        && GatherOptions.Policy != IceGatherPolicy.Relay)
                    {
                        TransportAddress clientTransportAddress = new TransportAddress(hostCandidate.IPAddress, hostCandidate.Port);
                        AddressType clientAddressType = clientTransportAddress.AddressType;
                        foreach (string address in options.PublicIPAddresses)
                        {
                            // An address of a different family than the host is skipped. For
                            // example, an IPv6 public address is ignored when the host address is
                            // IPv4. A matching candidate reuses the host port.
                            AddressType addressAddressType = new TransportAddress(address, hostCandidate.Port).AddressType;
                            if (clientAddressType == addressAddressType)
                            {
                                string reflexiveCandidateFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.ServerReflexive, address, null, Protocol);
                                // Carries the host's address and port as its related address and
                                // links the host as its base. No dispatch delegates are set on it.
                                LocalReflexiveCandidate reflexiveCandidate = new LocalReflexiveCandidate(Lock
                                    , reflexiveCandidateFoundation
                                    , Protocol
                                    , address
                                    , hostCandidate.Port
                                    , CandidateType.ServerReflexive
                                    , hostCandidate.IPAddress
                                    , hostCandidate.Port
                                    ) {
                                        RelayProtocol = Protocol
                                    ,   LocalHostBaseCandidate = hostCandidate
                                    };

                                RaiseLocalCandidate(reflexiveCandidate);
                            }
                        }
                    }

                    // Start marks gathering Complete at once. Server-derived candidates come later
                    // through GatherLocalNonHostCandidates, which moves the state back to
                    // Gathering.
                    State = IceGatheringState.Complete;
                }
                catch (Exception ex)
                {
                    // The exception propagates after logging. DoListen is never reached, so a
                    // failed start leaves no receive pending.
                    string msg = string.Format("Could not start Datagram Socket Manager {0}:{1}.", Id, ex.ToString());
                    _Log.Debug(msg);
                    throw ex;
                }
            }

            // Receiving starts outside the lock and only after LocalHostCandidate is set, so the
            // first datagrams can be attributed to it.
            DoListen();

            return true;
        }

        /// <summary>
        /// Returns null when the response is acceptable and an Error otherwise. The checks run in
        /// order: a Binding request must get a Binding response, the transaction IDs must match
        /// byte for byte, and an error response must carry an error code that CreateStunError
        /// recognises.
        /// </summary>
        internal static Error ValidateResponse(SendMessageArgs sendRequestArgs, Message response, TransportAddress remoteAddress)
        {
            if (sendRequestArgs.Message is BindingRequest && !(response is BindingResponse))
            {
                return new Error(ErrorCode.StunInvalidResponseType
                , new Exception("Client generated a STUN Binding Request but received a message of the type other than Binding Response."));
            }

            if (!sendRequestArgs.Message.TransactionId.SequenceEquals(response.TransactionId))
            {
                return new Error(ErrorCode.StunInvalidTransactionId
                , new Exception(string.Format("Response transaction ID {0} does not match request transaction ID {1}.", response.TransactionId.ToHexString(), sendRequestArgs.Message.TransactionId.ToHexString())));
            }
            
            if (response.MessageType == MessageType.ErrorResponse)
            {
                ErrorCodeAttribute errorCode = response.GetErrorCode();
                if (errorCode == null)
                {
                    return new Error(ErrorCode.StunInvalidErrorCode
                    , new Exception("Error response received, but no error code was supplied."));
                }

                // Converts the numeric code into a typed error, such as the unauthorized or
                // stale-nonce errors the caller casts to. Null means the code was not recognised.
                Error stunErrorCode = Stun.Error.CreateStunError(errorCode.Code, response);
                if (stunErrorCode != null)
                {
                    return stunErrorCode;
                }
                else
                {
                    return new Error(ErrorCode.StunUnknownStunErrorCode
                    ,new Exception(string.Format("Server responded with an unknown error code ({0}).", errorCode.Code.ToString())));
                }
            }
            return null;
        }

        /// <summary>
        /// Only Binding and Allocate responses are processed here; any other response type is
        /// ignored.
        /// </summary>
        private void ProcessServerResponse(SendRequestSuccessArgs successArgs)
        {
            if (successArgs.Response is BindingResponse || successArgs.Response is AllocateResponse)
            {
                DoProcessServerResponse(successArgs);
            }
        }

        /// <summary>
        /// Returns true only when the response validated and came from the targeted address. Every
        /// path removes the transaction; the 440 branch does so inside NextIpAllocateRequest.
        /// </summary>
        private bool DoProcessServerResponse(SendRequestSuccessArgs successArgs)
        {
            ScheduledItem item = successArgs.Item;
            // The scheduled item's State is the SendMessageArgs the request was sent with: the
            // original message, the target address, the relay password and the flags.
            SendMessageArgs sendRequestArgs = (SendMessageArgs)item.State;
            Error err = ValidateResponse(sendRequestArgs, successArgs.Response, successArgs.RemoteAddress);

            bool isTurnResponse = successArgs.Response is AllocateResponse;
            string serverType = "STUN";
            if (isTurnResponse)
            {
                serverType = "TURN";
            }
            
            if (err == null)
            {
                // A valid response whose source differs from the address the request was sent to
                // is dropped, and no candidate is raised from it.
                if (!successArgs.RemoteAddress.Equals(sendRequestArgs.Address))
                {
                    string msg = string.Format("{2} server response source {0} does not match targeted endpoint {1}.", successArgs.RemoteAddress.ToString()
                        , sendRequestArgs.Address.ToString(), serverType);
                    _Log.Debug(msg);
                    RemoveTransaction(item);
                    return false;
                }

                string responseIp = null;
                int responsePort = 0;
                // XOR-MAPPED-ADDRESS is preferred and MAPPED-ADDRESS is the fallback. If neither
                // is present, responseIp stays null and responsePort stays 0.
                XorMappedAddressAttribute xorMappedAddress = successArgs.Response.GetXorMappedAddress();
                if (xorMappedAddress != null)
                {
                    responseIp = xorMappedAddress.IPAddress;
                    responsePort = xorMappedAddress.Port;
                }
                else
                {
                    MappedAddressAttribute mappedAddress = successArgs.Response.GetMappedAddress();
                    if (mappedAddress != null)
                    {
                        responseIp = mappedAddress.IPAddress;
                        responsePort = mappedAddress.Port;
                    }
                }

                if (isTurnResponse)
                {
                    try
                    {
                        // The relayed candidate reuses the username, nonce and realm from the
                        // request that succeeded, plus the relay password from the args, so its
                        // refresh transactions can authenticate with the same server.
                        AllocateRequest request = (AllocateRequest)sendRequestArgs.Message;
                        
                        string relayPassword = sendRequestArgs.RelayPassword;
                        string username = request.GetUsername() == null ? string.Empty : request.GetUsername().Value;

                        XorRelayedAddressAttribute relayedAddress = successArgs.Response.GetXorRelayedAddress();
                        LifetimeAttribute lifetimeAttribute = successArgs.Response.GetLifetime();

                        string realm = request.GetRealm() == null ? string.Empty : request.GetRealm().Value;
                        string nonce = request.GetNonce() == null ? string.Empty : request.GetNonce().Value;

                        // Some TURN servers
                        // can respond with addresses in the relayed address such as 0.0.0.0 or 0:0:0:0:0:0:0:0 which are Any addresses we should
                        // not be using; in this case, the least we can do is substitute the client's public IP address for this Any IP address
                        if (TransportAddress.IsAny(relayedAddress.IPAddress))
                        {
                            relayedAddress.IPAddress = successArgs.RemoteAddress.IPAddress;
                        }

                        // Including the server address in the foundation gives relayed candidates
                        // from different servers distinct foundations.
                        string relayCandidateFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.Relayed, relayedAddress.IPAddress, successArgs.RemoteAddress, Protocol);
                        // The related address is the XOR-mapped address from the same response.
                        // The candidate is given the LIFETIME value, the server address and the
                        // transaction manager, and it reports relay state changes back through
                        // ProcessRelayedCandidateStateChanged.
                        LocalRelayedCandidate relayCandidate = new LocalRelayedCandidate(Lock
                            , relayCandidateFoundation
                            , Protocol
                            , relayedAddress.IPAddress
                            , relayedAddress.Port
                            , xorMappedAddress.IPAddress
                            , xorMappedAddress.Port
                            , lifetimeAttribute.Lifetime
                            , username, relayPassword, nonce, realm, sendRequestArgs.Address, TransactionManager
                            , GatherOptions.StunRequestTimeout
                            ) {
                                AdapterSpeed = Socket.AdapterSpeed
                            ,   DispatchStunMessage = SendStunMessage
                            ,   DispatchApplicationData = SendApplicationData
                            ,   OnRelayStateChanged = ProcessRelayedCandidateStateChanged
                            ,   RelayProtocol = Protocol
                            };

                        long receiveTime = Scheduler.GetCurrentTime();
                        // A negative result means no round-trip time could be computed, and the
                        // candidate's RTT fields are left untouched.
                        int rtt = TransactionManager.CalculateInstantaneousRtt(false, successArgs, true, receiveTime);
                        if (rtt >= 0)
                        {
                            relayCandidate.LastRelayServerRoundTripTime = rtt;
                            // The smoothed value combines the new sample with the candidate's
                            // previous smoothed value, which on a fresh candidate is its initial
                            // value.
                            relayCandidate.SmoothedRelayServerRoundTripTime = TransactionManager.CalculateSmoothedRtt(rtt, relayCandidate.SmoothedRelayServerRoundTripTime);
                        }
                        // The candidate is raised before its refresh transactions are scheduled.
                        RaiseLocalCandidate(relayCandidate);
                        relayCandidate.StartScheduleRefreshTransactions();
                    }
                    catch (Exception ex)
                    {
                        // A failure building the relayed candidate is only logged. The reflexive
                        // step below still runs because it sits outside this try.
                        Error err2 = new Error(ErrorCode.IceLocalRelayedDatagramCandidateError, ex);
                        _Log.Debug(string.Format("Datagram Socket Manager: Could not process TURN server response: {0}", err2.GetDescription()));
                    }
                }

                // Applies to both response types. A successful Allocate response can therefore
                // also yield a server-reflexive candidate from its mapped address when the request
                // asked for one.
                if (sendRequestArgs.RaiseServerReflexiveCandidates)
                {
                    try
                    {
                        // The foundation combines the host IP with the server's address, so
                        // reflexive candidates learned from different servers differ.
                        string reflexiveCandidateFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.ServerReflexive, LocalHostCandidate.IPAddress, successArgs.RemoteAddress, Protocol);
                        // The reflexive address and port come from the mapped address; its base is
                        // the socket's local address. Only STUN dispatch is set on it, not
                        // application data.
                        LocalReflexiveCandidate reflexiveCandidate = new LocalReflexiveCandidate(
                                Lock
                            , reflexiveCandidateFoundation
                            , Protocol
                            , responseIp
                            , responsePort
                            , CandidateType.ServerReflexive
                            , Socket.LocalIPAddress
                            , Socket.LocalPort 
                            ) {
                                AdapterSpeed = Socket.AdapterSpeed
                            ,   DispatchStunMessage = SendStunMessage
                            ,   RelayProtocol = Protocol
                            ,   LocalHostBaseCandidate = LocalHostCandidate
                        };

                        RaiseLocalCandidate(reflexiveCandidate);
                    }
                    catch (Exception ex)
                    {
                        Error err2 = new Error(ErrorCode.IceLocalServerReflexiveCandidateError, ex);
                        _Log.Debug(string.Format("Datagram Socket Manager: Could not process STUN server response: {0}", err2.GetDescription()));
                    }
                }
            }
            else
            {
                string realm = null;
                string nonce = null;
                // Counts requests already sent to this server IP; the count bounds the retries
                // below.
                int numberOfTransmissions = NumberOfStunRequests[sendRequestArgs.Address.IPAddress];

                // A 401 on an Allocate that carried no nonce and no realm is the normal TURN
                // challenge: nonce and realm are taken from the error so the retry below can
                // authenticate. A 401 after credentials were already sent falls to the final else
                // and ends this request.
                if (isTurnResponse && err.Code == ErrorCode.StunUnauthorized
                    && sendRequestArgs.Message.GetNonce() == null && sendRequestArgs.Message.GetRealm() == null)
                {
                    UnauthorizedStunError stunError = (UnauthorizedStunError)err;
                    if (stunError.Nonce != null)
                    {
                        nonce = stunError.Nonce.Value;
                    }
                    if (stunError.Realm != null)
                    {
                        realm = stunError.Realm.Value;
                    }
                }
                else if (isTurnResponse && err.Code == ErrorCode.StunStaleNonce)
                {
                    StaleNonceError stunError = (StaleNonceError)err;
                    if (stunError.Nonce != null)
                    {
                        nonce = stunError.Nonce.Value;
                    }
                    if (stunError.Realm != null)
                    {
                        realm = stunError.Realm.Value;
                    }

                    string restartMsg = "";
                    if (numberOfTransmissions < GatherOptions.TurnAllocateRequestLimit)
                    {
                        restartMsg = " Further attempts to establish server allocation will be made with an updated nonce.";
                    }

                    string msg = string.Format("{3} server {0} reports error {1}.{2}", successArgs.RemoteAddress.ToString()
                        , err.GetDescription(), restartMsg, serverType);
                    _Log.Debug(msg);
                }
                else if (err.Code == ErrorCode.StunTryAlternate)
                {
                    TryAlternateStunError tryAlternateStunError = (TryAlternateStunError)err;
                    sendRequestArgs.Address = new TransportAddress(tryAlternateStunError.AlternateServer.IPAddress, tryAlternateStunError.AlternateServer.Port);

                    string extra = "";
                    if (numberOfTransmissions < GatherOptions.TurnAllocateRequestLimit)
                    {
                        extra = isTurnResponse
                            ? " Attempts to establish server allocation with a new server will be made."
                            : " Attempts to establish server binding with a new server will be made.";
                    }

                    string msg = string.Format("{2} server sent an instruction to try an alternate server {0}.{1}.", sendRequestArgs.Address.ToString(), extra, serverType);
                    _Log.Debug(msg);
                }
                else if (err.Code == ErrorCode.StunAddressFamilyNotSupported) // if the server returns 440, try next IP address
                {
                    SendMessageArgs sendArgs = (SendMessageArgs)item.State;
                    Log.Debug(string.Format("TURN server {0} reports error 440. Address family not supported."
                                            , sendArgs.Address.ToString()));
                    NextIpAllocateRequest(item);
                    return false;
                }
                else 
                {
                    string msg = string.Empty;
                    // Within the limit, OnAllocationMismatchException is invoked so the owner can
                    // react. Either way, this request ends and gathering is finalised with the
                    // error.
                    if (isTurnResponse && err.Code == ErrorCode.StunTurnAllocationMismatch)
                    {
                        if (numberOfTransmissions < GatherOptions.TurnAllocateRequestLimit)
                        {
                            msg = string.Format("TURN allocate request to {0} from {1}: allocation mismatch " +
                                "detected. Further attempts to establish server allocation will be made.",
                                successArgs.RemoteAddress.ToString(), Socket.LocalIPAddress);

                            _Log.Debug(msg);

                            Action1<SocketManager> onAllocationMismatch = OnAllocationMismatchException;
                            if (onAllocationMismatch != null)
                            {
                                onAllocationMismatch(this);
                            }
                        }
                        else
                        {
                            msg = string.Format("TURN allocate request to {0} from {1}: allocation mismatch " +
                                "detected. No further attempts to establish server allocation will be made.",
                                successArgs.RemoteAddress.ToString(), Socket.LocalIPAddress);

                            _Log.Debug(msg);
                        }
                    }
                    else
                    {
                        msg = string.Format("{2} server {0} reports error {1}.", successArgs.RemoteAddress.ToString(), err.GetDescription(), serverType);
                        _Log.Debug(msg);
                    }
                    // Any other error ends this request. Gathering is finalised, and it changes
                    // state only if no other gathering transaction is pending.
                    FinaliseGathering(err);
                    RemoveTransaction(item);
                    return false;
                }

                string newIp = sendRequestArgs.Address.IPAddress;
                bool useIpv4 = false;
                bool useIpv6 = false;

                // The same server is retried while its request count is below the limit for this
                // response type. For example, with StunBindingRequestLimit 3 and 3 requests
                // already sent to this IP, no retry is allowed, so the next chained address is
                // tried if one exists.
                bool canAttemptStunServerTransmission = !isTurnResponse && numberOfTransmissions < GatherOptions.StunBindingRequestLimit;
                bool canAttemptTurnServerTransmission = isTurnResponse && numberOfTransmissions < GatherOptions.TurnAllocateRequestLimit;
                string newIpString = newIp;
                // The lookup runs only once the same-server limit is reached. Because of
                // short-circuit evaluation, newIpString otherwise stays the current IP. Moving to
                // another address clears realm and nonce, because they belonged to the old server.
                // Setting either flag enables the retry below.
                if (!canAttemptStunServerTransmission && !canAttemptTurnServerTransmission && _OrderedIPAddresses.TryGetValue(newIp, out newIpString))
                {
                    useIpv4 = !isTurnResponse;
                    useIpv6 = isTurnResponse;
                    realm = null;
                    nonce = null;
                }
                if (canAttemptStunServerTransmission || useIpv4 || canAttemptTurnServerTransmission || useIpv6)
                {
                    // Non-empty nonce and realm are written onto the old message; empty or null
                    // values leave its attributes as they were.
                    if (!string.IsNullOrEmpty(nonce))
                    {
                        sendRequestArgs.Message.SetNonce(new NonceAttribute(nonce));
                    }
                    if (!string.IsNullOrEmpty(realm))
                    {
                        sendRequestArgs.Message.SetRealm(new RealmAttribute(realm));
                    }
                    if (isTurnResponse)
                    {
                        // The new transaction uses the same callbacks, so its response or timeout
                        // comes back through this method and the timeout handlers. The current
                        // transaction is removed right after.
                        ServerAllocate(sendRequestArgs.Message.GetUsername().Value, sendRequestArgs.RelayPassword
                            , newIpString, sendRequestArgs.Address.Port, sendRequestArgs.RaiseServerReflexiveCandidates, nonce, realm
                            , SendServerAllocateStunMessage, ProcessServerResponse, SendAllocateRequestTimedout);
                    }
                    else
                    {
                        ServerBind(new TransportAddress(newIpString, sendRequestArgs.Address.Port), nonce
                            , SendServerBindStunMessage, ProcessServerResponse, SendBindingRequestTimedout);
                    }
                    
                    RemoveTransaction(item);
                    return false;
                }
                
                // No retry is left: the error is recorded through FinaliseGathering.
                FinaliseGathering(err);
                RemoveTransaction(item);
                return false;
            }
            RemoveTransaction(item);
            return true;
        }

        /// <summary>
        /// Acts only once no gathering transactions remain. It then sets Complete if any local
        /// candidates exist, otherwise it records err and sets Failed. For example, if the only
        /// STUN server fails but a candidate was raised earlier, the result is Complete.
        /// </summary>
        private void FinaliseGathering(Error err)
        {
            if (!IsGathering)
            {
                if (LocalCandidates != null && LocalCandidates.Count > 0)
                {
                    lock (Lock)
                    {
                        // Moves to Complete only from Gathering, so a Closed or Failed state set
                        // in the meantime is not overwritten.
                        if (State == IceGatheringState.Gathering)
                        {
                            State = IceGatheringState.Complete;
                        }
                    }
                }
                else
                {
                    Error = err;
                    State = IceGatheringState.Failed;
                }
            }
        }

        /// <summary>
        /// Returns the parsed STUN message, or null for non-STUN data. A TURN Data indication is
        /// unwrapped: the out buffer becomes the inner payload, the out address becomes the
        /// XOR-PEER-ADDRESS, relayed is true, and the payload is parsed again, so null then means
        /// relayed application data. If parsing the inner payload throws, the outputs fall back to
        /// the outer datagram and the Data indication itself is returned.
        /// </summary>
        private Message PostProcess(DataBuffer buffer, TransportAddress address, out DataBuffer newBuffer, out TransportAddress newAddress, out bool relayed)
        {
            Message message = null;
            try
            {
                message = Message.ReadFrom(buffer);
                if (message != null && message is DataIndication)
                {
                    // unwrap TURN data indication
                    // http://tools.ietf.org/html/draft-ietf-tram-turn-end-to-end-04
                    DataIndication dataIndication = (DataIndication)message;
                    DataAttribute dataAttribute = dataIndication.GetData();
                    XorPeerAddressAttribute peerAddress = dataIndication.GetXorPeerAddress();
                    newBuffer = dataAttribute.Data;
                    newAddress = new TransportAddress(peerAddress.IPAddress, peerAddress.Port);
                    relayed = true;
                    message = Message.ReadFrom(newBuffer);
                    return message;
                }
            }
            catch
            {
                // not a STUN message; the datagram is passed on as data
            }
            // Reached for plain STUN messages, unparseable datagrams and failed unwrapping; the
            // caller keeps the original buffer and sender.
            newBuffer = buffer;
            newAddress = address;
            relayed = false;
            return message;
        }

        /// <summary>
        /// Send callback handed to ServerBind; it sends the Binding request held in the item's
        /// state unchanged.
        /// </summary>
        private void SendServerBindStunMessage(ScheduledItem item)
        {
            SendMessageArgs requestArgs = (SendMessageArgs)item.State;
            SendStunMessage(requestArgs);
        }

        private void SendServerAllocateStunMessage(ScheduledItem item)
        {
            SendMessageArgs requestArgs = (SendMessageArgs)item.State;
            Message message = requestArgs.Message;
            // The item's invocation count is written into a transmit-counter attribute before each
            // send through this callback, so every retransmission carries its attempt number.
            int attributeValue = item.InvocationCount;
            message.SetTransactionTransmitCounter(new TransactionTransmitCounterAttribute(attributeValue));
            SendStunMessage(requestArgs);
        }

        /// <summary>
        /// If dispatch fails while the manager is not Closed, the failure goes to the request's
        /// OnFailure, or to the log when none is set, and the whole manager is marked Failed with
        /// that error.
        /// </summary>
        private void SendStunMessage(SendMessageArgs context)
        {
            Error err = null;
            if (!TryDispatchStunMessage(context, out err))
            {
                if (State != IceGatheringState.Closed)
                {
                    Action1<SendRequestFailureArgs> requestFailure = context.OnFailure;
                    SendRequestFailureArgs failureArgs = new SendRequestFailureArgs()
                    {
                        CandidatePairId = context.CandidatePairId
                    ,   Error = err
                    ,   Address = context.Address
                    ,   TurnRelay = context.TurnRelay
                    };

                    if (requestFailure != null)
                    {
                        requestFailure(failureArgs);
                    }
                    else
                    {
                        _Log.Debug(string.Format("Unable to send request: {0}", err.GetDescription()));
                    }
                    Error = err;
                    State = IceGatheringState.Failed;

                }
            }
        }

        /// <summary>
        /// After a timeout, if a server is set and this IP has a successor in the chain, a new
        /// Binding request with no nonce goes to the next address on the same port. The timed-out
        /// transaction is removed either way.
        /// </summary>
        private void SendBindingRequestTimedout(ScheduledItem item)
        {
            SendMessageArgs requestArgs = (SendMessageArgs)item.State;
            TransportAddress localTransportAddress = LocalTransportAddress;
            string localTransportAddressString = localTransportAddress == null ? string.Empty : localTransportAddress.ToString();
            _Log.Warn(string.Format("Binding request from {1} to {0} timed out.", requestArgs.Address.ToString(), localTransportAddressString));
            string okAddress = requestArgs.Address.IPAddress;
            if (Server != null)
            {
                string newIp = null;
                if (_OrderedIPAddresses.TryGetValue(okAddress, out newIp))
                {
                    ServerBind(new TransportAddress(newIp, requestArgs.Address.Port), null, SendServerBindStunMessage, ProcessServerResponse, SendBindingRequestTimedout);
                }
            }

            RemoveTransaction(item);
        }

        /// <summary>
        /// Allocate timeouts share the next-address logic used for a 440 response.
        /// </summary>
        private void SendAllocateRequestTimedout(ScheduledItem item)
        {
            SendMessageArgs requestArgs = (SendMessageArgs)item.State;
            TransportAddress localTransportAddress = LocalTransportAddress;
            string localTransportAddressString = localTransportAddress == null ? string.Empty : localTransportAddress.ToString();
            _Log.Warn(string.Format("Allocate request from {1} to {0} timed out.", requestArgs.Address.ToString(), localTransportAddressString));
            NextIpAllocateRequest(item);
        }

        /// <summary>
        /// Re-sends the Allocate to the next chained address with the request's username and relay
        /// password. Nonce and realm are reset to null so the new server can issue its own
        /// challenge. The old transaction is always removed.
        /// </summary>
        private void NextIpAllocateRequest(ScheduledItem item)
        {
            SendMessageArgs requestArgs = (SendMessageArgs)item.State;
            string okAddress = requestArgs.Address.IPAddress;
            if (Server != null)
            {
                string newIp = null;
                if (_OrderedIPAddresses.TryGetValue(okAddress, out newIp))
                {
                    ServerAllocate(requestArgs.Message.GetUsername().Value, requestArgs.RelayPassword
                        , newIp, requestArgs.Address.Port, requestArgs.RaiseServerReflexiveCandidates, null, null
                        , SendServerAllocateStunMessage, ProcessServerResponse, SendAllocateRequestTimedout);
                }
            }
            RemoveTransaction(item);
        }

        /// <summary>
        /// Serialises the message into a pooled buffer, lets TurnPreProcess adapt the buffer and
        /// destination for the TURN relay in e.TurnRelay, and sends. Exceptions become a
        /// SocketSendError instead of propagating.
        /// </summary>
        private bool TryDispatchStunMessage(SendMessageArgs e, out Error error)
        {
            try
            {
                if (SocketIsClosed)
                {
                    error = new Error(ErrorCode.SocketClosed
                        , new Exception("Datagram socket is closed."));
                    return false;
                }

                // The buffer is sized to the message's encoded length and returned to the pool in
                // the finally block on every path.
                DataBuffer buffer = _DataBufferPool.Take(e.Message.GetLength());
                try
                {
                    e.Message.WriteTo(buffer);
                    TransportAddress address = e.Address;
                    DataBuffer newBuffer = null;
                    // Both the buffer and the destination used for sending come from
                    // TurnPreProcess; address is overwritten with its output.
                    TurnPreProcess(buffer, address, e.TurnRelay, out newBuffer, out address);
                    if (!Socket.IsClosed)
                    {
                        error = Socket.Send(newBuffer, address.IPAddress, address.Port);
                        if (error != null)
                        {
                            error = new Error(ErrorCode.SocketSendError, new Exception("Unspecified socket send failure."));
                            return false;
                        }
                    }
                    error = null;
                    return true; // error is null if successful
                }
                finally
                {
                    buffer.Free();
                }
            }
            catch (Exception ex)
            {
                error = new Error(ErrorCode.SocketSendError, ex);
                _Log.Error(string.Format("Could not send message: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Sends are refused in New, Closing, Closed and Failed. A null remote or buffer returns an
        /// error without changing state, while a closed socket or a send exception marks the
        /// manager Failed. Otherwise the socket's own send result is returned.
        /// </summary>
        protected override Error SendApplicationData(DataBuffer buffer, Candidate remote, TransportAddress turnRelay)
        {
            if (State == IceGatheringState.Closed || State == IceGatheringState.Closing || State == IceGatheringState.Failed || State == IceGatheringState.New)
            {
                return new Error(ErrorCode.SocketManagerInvalidState, string.Format("Attempt to send message while Datagram Socket Manager in {0} state.", State.ToString()));
            }
            if (remote == null)
            {
                return new Error(ErrorCode.SocketManagerInvalidState, "Attempted to send payload data to null candidate.");
            }
            if (buffer == null)
            {
                return new Error(ErrorCode.SocketManagerInvalidState, "Attempted to send null payload data.");
            }

            if (SocketIsClosed)
            {
                Error = new Error(ErrorCode.SocketClosed, new Exception("Could not send application data: socket is closed."));
                State = IceGatheringState.Failed;
                return Error;
            }

            try
            {
                TransportAddress remoteTransportAddress = remote.TransportAddress;
                DataBuffer newBuffer = null;
                // The destination starts as the remote candidate's address and is replaced by
                // TurnPreProcess's output before sending.
                TurnPreProcess(buffer, remoteTransportAddress, turnRelay, out newBuffer, out remoteTransportAddress);

                if (!Socket.IsClosed)
                {
                    return Socket.Send(newBuffer, remoteTransportAddress.IPAddress, remoteTransportAddress.Port);
                }
                else
                {
                    Error = new Error(ErrorCode.SocketClosed, new Exception("Could not send application data: socket is not open."));
                    State = IceGatheringState.Failed;
                    return Error;
                }
            }
            catch (Exception ex)
            {
                if (_Log.IsDebugEnabled) _Log.Debug("Could not send on socket.", ex);
                Error = new Error(ErrorCode.SocketSendError, ex);
                State = IceGatheringState.Failed;
                return Error;
            }
        }

        /// <summary>
        /// Only an open socket is closed. The diagnostic logs for the nothing-to-close cases are
        /// skipped while the manager is terminating.
        /// </summary>
        protected override void CloseSocket()
        {
            DatagramSocket socket = Socket;
            if (socket != null && !socket.IsClosed)
            {
                socket.Close();
                _Log.Debug(string.Format("Closed socket for socket manager {0}.", Id));
            }
            else
            {
                if (socket == null && !IsTerminatingOrTerminated)
                {
                    _Log.Debug(string.Format("Could not close socket for socket manager {0}: no socket instantiated - nothing to close.", Id));
                }
                else if (socket.IsClosed && !IsTerminatingOrTerminated)
                {
                    _Log.Debug(string.Format("Could not close socket for socket manager {0}: socket already closed.", Id));
                }
            }
        }

        #region Properties

        /// <summary>
        /// Returns an empty string when there is no socket.
        /// </summary>
        internal override string LocalIpAddress
        {
            get
            {
                if (Socket != null)
                {
                    return Socket.LocalIPAddress;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns 0 when there is no socket.
        /// </summary>
        internal override int LocalPort
        {
            get
            {
                if (Socket != null)
                {
                    return Socket.LocalPort;
                }
                return 0;
            }
        }

        /// <summary>
        /// Reads the host candidate, so it stays 0 until Start has run.
        /// </summary>
        internal override long AdapterSpeed
        {
            get
            {
                if (LocalHostCandidate != null)
                {
                    return LocalHostCandidate.AdapterSpeed;
                }
                return 0L;
            }
        }

        #endregion

        #region Network IO

        /// <summary>
        /// Keeps exactly one receive pending: each completed receive calls DoListen again. When the
        /// socket is gone or closed, the manager is unregistered from the transaction manager and
        /// set to Closed, unless it is already Closed or Failed.
        /// </summary>
        private void DoListen()
        {
            DatagramSocket socket = Socket;
            if (socket != null && !SocketIsClosed)
            {
                socket.ReceiveAsync(ListenReceiveSuccess, ListenReceiveFailure);
            }
            else
            {
                TransactionManager.Remove(this);
                // we are not listening anymore - close is called first, socket is disposed second
                lock (Lock)
                {
                    if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
                    {
                        State = IceGatheringState.Closed;
                    }
                }
            }
        }

        #region Properties

        public DatagramSocket Socket
        {
            get;
            private set;
        }

        /// <summary>
        /// The local transport address for this manager, or null if the address cannot be obtained.
        /// </summary>
        public TransportAddress LocalTransportAddress
        {
            get
            {
                // A null local IP becomes an empty string, so an address is always built while a
                // socket exists.
                DatagramSocket socket = Socket;
                TransportAddress address = null;
                if (socket != null)
                {
                    string ip = socket.LocalIPAddress;
                    if (ip == null) ip = string.Empty;
                    address = new TransportAddress(ip, socket.LocalPort);
                }
                return address;
            }
        }

        #endregion

        #region Winsock

        private void ListenReceiveSuccess(DataBuffer buffer, string remoteIPAddress, int remotePort)
        {
            bool relayed = false;
            TransportAddress remoteAddress = new TransportAddress(remoteIPAddress, remotePort);
            // For relayed datagrams, buffer and remoteAddress are replaced with the inner payload
            // and the peer address. remoteIPAddress and remotePort still hold the relay server's
            // address, and they are used for the relayed-candidate lookup.
            Message message = PostProcess(buffer, remoteAddress, out buffer, out remoteAddress, out relayed);
            if (message == null)
            {
                // Not a STUN message.  Could be data or keep alive.
                Candidate localCandidate = LocalHostCandidate;
                if (relayed)
                {
                    TransportAddress lookupAddress = new TransportAddress(remoteIPAddress, remotePort);
                    LocalRelayedCandidate localRelayedCandidate = null;
                    // Relayed traffic is attributed to the relayed candidate keyed by the relay
                    // server's address; traffic from an unknown relay is dropped.
                    if (!LocalRelayedCandidates.TryGetValue(lookupAddress.ToString(), out localRelayedCandidate))
                    {
                        _Log.Error(string.Format("Could not find local server relayed candidate matching incoming binding request for remote IP {0} and relay server {1}:{2}.", remoteAddress.IPAddress, remoteIPAddress, remotePort.ToString()));
                        // The receive is re-armed before the early return, so a datagram from an
                        // unknown relay does not stop listening.
                        if (State != IceGatheringState.Closed && State != IceGatheringState.Failed) DoListen();
                        return;
                    }
                    localCandidate = localRelayedCandidate;
                }
                // The data is delivered together with the local candidate it arrived on: the host
                // candidate, or the matching relayed candidate.
                if (buffer != null)
                {
                    OnIncomingData(buffer, localCandidate, remoteAddress);
                }
            }
            else
            {
                // The Base64 transaction ID is the key for pending transactions. If none matches
                // and the message is a Binding request, it is a peer's connectivity check and is
                // passed to OnStunRequest. Any other unmatched STUN message is dropped.
                string transactionId = Base64.EncodeBuffer(message.TransactionId);
                if (!TransactionManager.TryTriggerOnResponse(transactionId, new SendRequestSuccessArgs() { RemoteAddress = remoteAddress, Response = message, Relayed = relayed })
                    && message is BindingRequest)
                {
                    // Connectivity check
                    Candidate localCandidate = LocalHostCandidate;
                    if (relayed)
                    {
                        TransportAddress lookupAddress = new TransportAddress(remoteIPAddress, remotePort);
                        LocalRelayedCandidate localRelayedCandidate = null;
                        if (!LocalRelayedCandidates.TryGetValue(lookupAddress.ToString(), out localRelayedCandidate))
                        {
                            _Log.Error(string.Format("Could not find local server relayed candidate matching incoming binding request for remote IP {0} and relay server {1}:{2}.", remoteAddress.IPAddress, remoteIPAddress, remotePort.ToString()));
                            if (State != IceGatheringState.Closed && State != IceGatheringState.Failed) DoListen();
                            return;
                        }
                        localCandidate = localRelayedCandidate;
                    }
                    var onStunRequest = OnStunRequest;
                    if (onStunRequest != null)
                    {
                        onStunRequest(message, localCandidate, remoteAddress);
                    }
                }
            }
            // Re-arms the receive unless the manager has closed or failed while this datagram was
            // handled.
            if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
            {
                DoListen();
            }
        }

        /// <summary>
        /// After a receive error, the manager is unregistered and the socket is closed, and no new
        /// receive is posted. The state becomes Failed unless a close is already in progress or
        /// done.
        /// </summary>
        private void ListenReceiveFailure(Exception ex)
        {
            lock (Lock)
            {
                TransactionManager.Remove(this);
                CloseSocket();
                if (State != IceGatheringState.Closed && State != IceGatheringState.Closing)
                {
                    Error = new Error(ErrorCode.SocketReceiveError, ex);
                    State = IceGatheringState.Failed;
                }
            }
        }

        #endregion

        #endregion


        /// <summary>
        /// Set once in Start.
        /// </summary>
        internal Candidate LocalHostCandidate
        {
            get;
            private set;
        }

        /// <summary>
        /// Both are static and shared by every manager instance.
        /// </summary>
        static private IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(DatagramSocketManager));
        static private ILog _Log = Log.GetLogger(typeof(DatagramSocketManager));


        /// <summary>
        /// Does nothing when the host candidate is unknown or the server IP is of a different
        /// address family. A TURN server gets an Allocate without nonce or realm, and raiseStun is
        /// passed on so the response can also yield a reflexive candidate. A STUN-only server is
        /// contacted only when raiseStun is true.
        /// </summary>
        private void GatherLocalNonHostCandidatesForAddress(string serverIp, IceServer server, bool raiseStun)
        {
            string clientIp = LocalHostCandidate == null ? null : LocalHostCandidate.IPAddress;
            // Make sure both IPs are known and server IP and client local host candidate IP match address types
            if (clientIp == null || serverIp == null || LocalNetwork.GetAddressType(clientIp) != LocalNetwork.GetAddressType(serverIp))
            {
                return;
            }

            if (server.IsTurn && serverIp != null)
            {
                ServerAllocate(server.Username, server.Password, serverIp, server.Port, raiseStun, null, null
                                  , SendServerAllocateStunMessage, ProcessServerResponse, SendAllocateRequestTimedout);
            }
            else if (server.IsStun && raiseStun && serverIp != null)
            {
                ServerBind(new TransportAddress(serverIp, server.Port), null, SendServerBindStunMessage, ProcessServerResponse, SendBindingRequestTimedout);
            }
        }

        /// <summary>
        /// Records the server and its address chain, moves New or Complete to Gathering, and sends
        /// the first request to server.IPAddress. Later addresses are reached only through
        /// _OrderedIPAddresses, after retries run out, timeouts or a 440 response. Only Closed
        /// aborts; other states proceed without a state change.
        /// </summary>
        public void GatherLocalNonHostCandidates(IceServer server, IceGatherPolicy policy)
        {
            if (server.IPAddresses == null || server.IPAddresses.Length == 0)
            {
                _Log.Debug("Datagram socket manager cannot gather non-local candidates: server IP addresses not supplied.");
                return;
            }

            lock (Lock)
            {
                Server = server;
                string[] ips = server.IPAddresses;
                for (int i = 0; i < ips.Length; i++)
                {
                    // The last address has no successor and gets no entry. For example, with
                    // addresses A and B only A→B is stored.
                    if (ips.Length > i + 1)
                    {
                        _OrderedIPAddresses[ips[i]] = ips[i + 1];
                    }
                }
                if (State == IceGatheringState.New || State == IceGatheringState.Complete)
                {
                    State = IceGatheringState.Gathering;
                }
                else if (State == IceGatheringState.Closed)
                {
                    _Log.Error("Datagram socket manager in closed state when attempting to gather local candidates");
                    return;
                }
            }

            // Under Relay policy raiseStun is false, so TURN allocations yield only relayed
            // candidates and STUN-only servers are skipped.
            bool raiseStun = (policy == IceGatherPolicy.All || policy == IceGatherPolicy.NoHost);

            if (Server.IPAddress != null)
            {
                GatherLocalNonHostCandidatesForAddress(Server.IPAddress, server, raiseStun);
            }

            // If no request was sent, for example because the address families differed, the state
            // returns to Complete at once.
            if (!IsGathering)
            {
                lock (Lock)
                {
                    if (State == IceGatheringState.Gathering)
                    {
                        State = IceGatheringState.Complete;
                    }
                }
            }
        }
    }
}
