/*
 * Runs one TCP connection, or TLS when the server is secure, to a TURN server and uses it to
 * gather a relayed ICE candidate. Start checks that the local socket and the server use the same
 * IP family, moves to Gathering and connects; once connected it starts the receive loop and sends
 * an Allocate request through ServerAllocate. Received bytes collect in a circular buffer and are
 * cut into STUN messages. Each message either completes a pending transaction in the
 * TransactionManager, goes to OnStunRequest as a binding request, or, when unwrapped from a Data
 * indication, goes to OnIncomingData. A successful allocate response creates a
 * LocalRelayedCandidate that sends its STUN and application data back through this manager's
 * socket, and send failures, receive errors and socket closure set Error and move State to Failed,
 * which ends the receive loop.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net;
using VALMEBEX.IceLink.Stun;
using VALMEBEX.IceLink.Stun.Turn;

namespace VALMEBEX.IceLink.Ice
{
	/// <summary>
	/// Holds a single StreamSocket for its lifetime; all parsing of the shared receive buffer
	/// happens under the Lock passed to the base class.
	/// </summary>
	internal class StreamSocketManager : SocketManager
	{
		#region Fields

		/// <summary>
		/// Pool that supplies buffers for serialized outgoing STUN messages; TryDispatchStunMessage
		/// frees each one once SendAsync has been called.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(StreamSocketManager));
		private static ILog _Log = Log.GetLogger(typeof(DatagramSocketManager));
		/// <summary>
		/// Timeout passed to every SendAsync call; -1 is the default and the lowest value the
		/// setter accepts.
		/// </summary>
		private int _StreamSendTimeout = -1;

		#endregion

		#region Constructors

		/// <summary>
		/// Passes a null server address, so the main constructor falls back to the server's own
		/// IPAddress.
		/// </summary>
		public StreamSocketManager(object lockObject, StreamSocket socket, TransactionManager manager, IceServer server, Scheduler scheduler) : this(lockObject, socket, manager, server, scheduler, null)
		{
		}

        /// <summary>
        /// Mask over the top two bits of the first byte of each framed message; ProcessBuffer uses
        /// those bits to tell STUN (00) from protocol-control (01) and reserved (10, 11) framing.
        /// </summary>
        private byte RequestBitmask = BitAssistant.CastByte(0xC0);

        /// <summary>
        /// Holds stream bytes across receives, because TCP can split a message over several chunks
        /// or join several messages in one chunk. ProcessBuffer appends to it under Lock,
        /// ProcessTcpReceive consumes from its front, and RaiseClose frees it.
        /// </summary>
        CircularDataBuffer _ReceiveBuffer = CircularDataBuffer.Create(5000);

		/// <summary>
		/// server is dereferenced on the first line, so it must not be null. The receive handlers
		/// are attached here, but no receive is queued until DoReceive runs after the TURN
		/// connection succeeds.
		/// </summary>
		public StreamSocketManager(object lockObject, StreamSocket socket, TransactionManager manager, IceServer server, Scheduler scheduler, string serverIpAddress) : base(lockObject, manager)
		{
            Protocol = server.IsSecure ? ProtocolType.Tcps : ProtocolType.Tcp;
            if (socket == null)
			{
				throw new Exception("Socket cannot be null.");
			}
            Socket = socket;
            Socket.OnReceiveSuccess = ProcessReceiveSuccess;
            Socket.OnReceiveFailure = ProcessReceiveFailure;
			Server = server;
			_Scheduler = scheduler;
			ServerIPAddress = serverIpAddress;
			// With no explicit address the server's resolved IPAddress is used; if this is still
			// null, Start fails with SocketIPError.
			if (serverIpAddress == null) 
			{
				ServerIPAddress = Server == null ? null : Server.IPAddress;
			}
		}

		#endregion

		#region Properties

		private Scheduler _Scheduler
		{
			get;
			set;
		}

        public LocalRelayedCandidate LocalRelayedCandidate
        {
            get;
            private set;
        }

		public StreamSocket Socket
		{
			get;
			private set;
		}

		public string ServerIPAddress { get; private set; }

		internal int StreamSendTimeout
		{
			get
			{
				return _StreamSendTimeout;
			}
			set
			{
				// Values below -1 are ignored, so setting -5 keeps whatever timeout was set
				// before.
				if (value >= -1)
					_StreamSendTimeout = value;
			}
		}

        public object Context
        {
            get;
            set;
        }

		#endregion

		#region Methods

        /// <summary>
        /// Only an open socket is closed. The other branches only log, and only while the manager
        /// is not already terminating.
        /// </summary>
        protected override void CloseSocket()
		{
			StreamSocket socket = Socket;
			if (socket != null && !socket.IsClosed)
			{
				socket.Close();
				_Log.Debug(String.Format("Closed socket for socket manager {0}.", Id));
			}
			else if (socket == null && !IsTerminatingOrTerminated)
			{
				_Log.Debug(String.Format("Could not close socket for socket manager {0}: no socket instantiated - nothing to close.", Id));
			}
			else if (socket.IsClosed && !IsTerminatingOrTerminated)
			{
				_Log.Debug(String.Format("Could not close socket for socket manager {0}: socket already closed.", Id));
			}
		}

		internal override int LocalPort
		{
			get
			{
				// With no socket, LocalPort reports 0, LocalIpAddress reports an empty string and
				// AdapterSpeed reports 0.
				return Socket != null ? Socket.LocalPort : 0;
			}
		}

		internal override string LocalIpAddress
		{
			get
			{
				return Socket != null ? Socket.LocalIPAddress : String.Empty;
			}
		}

		internal override long AdapterSpeed
		{
			get
			{
				return Socket != null ? Socket.AdapterSpeed : 0;
			}
		}

		/// <summary>
		/// One step of the receive loop. If the socket has been closed, RaiseClose marks the
		/// manager failed and no new receive is queued; otherwise Receive queues the next read.
		/// </summary>
		void DoReceive()
		{
			StreamSocket ss = Socket;
            if (ss != null && ss.IsClosed)
			{
				RaiseClose();
                return;
			}
			Receive();
		}

		/// <summary>
		/// Callback for each received chunk. Any exception from parsing is swallowed so one bad
		/// chunk does not end the loop. State is checked again after processing because processing
		/// can itself move the manager to Failed or Closed, and in that case no further receive is
		/// queued.
		/// </summary>
		internal void ProcessReceiveSuccess(DataBuffer buffer)
		{
			try
			{
				if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
				{
					ProcessBuffer(buffer);
				}
			}
			catch (Exception)
			{
			}

			if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
			{
				DoReceive();
			}
		}

		/// <summary>
		/// A timed-out receive is not treated as an error and the loop simply re-arms. Any other
		/// failure records a SocketReceiveError and sets Failed, so the check below then stops the
		/// loop.
		/// </summary>
		internal void ProcessReceiveFailure(Exception exception, bool timedOut)
		{
			if (!timedOut)
			{
				Error = new Error(ErrorCode.SocketReceiveError, exception);
				State = IceGatheringState.Failed;
			}
			if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
			{
				DoReceive();
			}
		}

		// gets called on start, and it continually loops in DoReceive
		void Receive()
		{
			try
			{
				// Results come back through the OnReceiveSuccess and OnReceiveFailure handlers set
				// in the constructor. If queuing the read throws, the socket is closed and
				// RaiseClose marks the manager failed.
				Socket.ReceiveAsync(0);
			}
			catch (Exception ex)
			{
				if (_Log.IsDebugEnabled)
					_Log.Debug(String.Format("Could not receive on server TCP socket. {0}", ex.Message));
				Socket.Close();
				RaiseClose();
			}
		}


		void ProcessBuffer(DataBuffer buffer)
		{
			// Appending and consuming happen inside one lock, so the shared receive buffer is
			// never parsed while another chunk is half appended.
			lock (Lock)
			{
				_ReceiveBuffer.AppendDataBuffer(buffer);
				ProcessTcpReceive(_ReceiveBuffer);
			}
			if (Socket.IsClosed)
			{
				RaiseClose();
			}
		}

        /// <summary>
        /// Copies all unread bytes into a fresh buffer, parses one message from its start, then
        /// discards the readLength bytes that message used. The loop stops when nothing more can be
        /// parsed, for example a partial message waiting for more bytes, or when the buffer is
        /// empty. Example: two 28-byte messages arriving together give a first pass that discards
        /// 28 bytes, leaving 28, and a second pass that leaves 0.
        /// </summary>
        void ProcessTcpReceive(CircularDataBuffer receiveBuffer)
        {
            do
            {
                int readLength = 0;

                if (!ProcessBuffer(DataBuffer.Wrap(receiveBuffer.ToArray()), out readLength))
                    break;

                receiveBuffer.Discard(readLength);

            } while (receiveBuffer.Length > 0);
        }

        /// <summary>
        /// Returns true only when a message was consumed. First byte 0x17 &amp; 0xC0 = 0x00 is
        /// handled as STUN; 0x45 &amp; 0xC0 = 0x40 is protocol control. Any non-STUN framing
        /// returns false with readLength 0, so ProcessTcpReceive stops and those bytes stay in the
        /// buffer.
        /// </summary>
        internal bool ProcessBuffer(DataBuffer buffer, out int readLength)
		{
            readLength = 0;
            if (buffer.Length > 0)
            {
                int socketControlFlag = buffer.Read8(0) & RequestBitmask;
                var messageIsStun = socketControlFlag == 0x00;
                var messageIsProtocolControl = socketControlFlag == 0x40;

                var processed = false;

                if(messageIsStun)
                {
                    processed |= Process(buffer, out readLength);
                }
                else
                {
                    if(messageIsProtocolControl)
                    {
                        // i.e. RFC 4571, we currently don't use these
                    }
                    else
                    {
                        // RESERVED - ignore
                    }
                }

                return processed;
            }
            return false;
		}

		bool Process(DataBuffer buffer, out int readLength)
		{
            readLength = 0;
			bool relayed = false;
            // The TCP peer is the starting source address; PostProcess replaces it with the peer
            // named in a Data indication.
            StreamSocket tcpSocket = Socket;
			// let's go straight for the source from the TCP socket
            TransportAddress sourceAddress = null;
			Message incomingStun = null;

			// repack data into wrapper arguments
			DataBuffer newBuffer = null;

			// A null or closed socket consumes nothing, so the bytes stay buffered.
			if (tcpSocket != null && !tcpSocket.IsClosed)
			{
                sourceAddress = new TransportAddress(tcpSocket.RemoteIPAddress, tcpSocket.RemotePort);
                incomingStun = PostProcess(buffer, sourceAddress, out newBuffer, out sourceAddress, out relayed, out readLength);
			}
			else
			{
				return false;
			}

			// early trigger our transaction manager via our signal
			string transactionIdEncoded = incomingStun == null ? null : Base64.EncodeBuffer(incomingStun.TransactionId);
            var responseArgs = new SendRequestSuccessArgs { RemoteAddress = sourceAddress, Response = incomingStun, Relayed = relayed };

            // Only a message that no pending transaction claims can reach OnStunRequest, and only
            // when it is a BindingRequest.
            if (transactionIdEncoded == null || !TransactionManager.TryTriggerOnResponse(transactionIdEncoded, responseArgs))
			{
                // give the client access to a completely unhandled (non-request / non-indication) stun request, such as ICE trickle...
                if (incomingStun != null && incomingStun is BindingRequest)
				{
					if (OnStunRequest != null)
                        OnStunRequest(incomingStun, this.LocalRelayedCandidate, sourceAddress);
				}
			}

			// Any parsed STUN message counts as consumed, whether or not a handler took it.
			if (incomingStun != null)
				return true;

			// this means cloned data buffer is discovered
            if (newBuffer != buffer)
            {
                // let the receiving client know about incoming data
                OnIncomingData(newBuffer, LocalRelayedCandidate, sourceAddress);
                return true;
            }

			// Nothing was parsed, so the caller keeps the bytes for the next receive.
			return false;
		}

		/// <summary>
		/// Parses one STUN message at offset 0, with readLength set to its wire length. For a
		/// DataIndication, the payload and XOR-peer address replace the buffer and address, relayed
		/// is set, and the payload is parsed again as STUN. readLength stays the length of the
		/// whole indication. If any read throws, the outputs fall back to the original buffer and
		/// address with relayed false.
		/// </summary>
		Message PostProcess(DataBuffer buffer, TransportAddress address, out DataBuffer newBuffer, out TransportAddress newAddress, out bool relayed, out int readLength)
		{
            readLength = 0;
			Message message = null;

			try
			{
				message = Message.ReadFrom(buffer, 0, out readLength);
				// unwrap relayed data
				if (message is DataIndication)
				{
					DataAttribute d = message.GetData();
					XorPeerAddressAttribute xpa = message.GetXorPeerAddress();
					newBuffer = d.Data;
					newAddress = new TransportAddress(xpa.IPAddress, xpa.Port);
					relayed = true;
					message = Message.ReadFrom(newBuffer);
					return message;
				}
			}
			catch
			{
			}

			newBuffer = buffer;
			newAddress = address;
			relayed = false;
			return message;
		}

		/// <summary>
		/// Handles a response that matched one of this manager's requests. On success it checks the
		/// source address and, for an allocate response, builds the relayed candidate.
		/// Unauthorized, stale-nonce and try-alternate errors are retried while the per-server
		/// request count is under TurnAllocateRequestLimit. Every other error fails the manager.
		/// Returns false only on a source mismatch or a terminal error.
		/// </summary>
		bool DoProcessServerResponse(SendRequestSuccessArgs successArgs)
        {
            Message incomingStun = successArgs.Response;
            TransportAddress sourceAddress = successArgs.RemoteAddress;
            var item = successArgs.Item;
			// The scheduled item's State carries the SendMessageArgs of the request that was sent.
			var sendRequestArgs = (SendMessageArgs)item.State;
			Error e = ValidateResponse(sendRequestArgs, incomingStun, sourceAddress);

            // The response type selects the protocol name used in log messages: STUN for bindings,
            // and TURN or TURNS for allocations.
            var isAllocation = incomingStun is AllocateResponse;

            var protocolName = "STUN";
            if (isAllocation)
            {
                protocolName = Server.IsSecure ? "TURNS" : "TURN";
            }

            if (e == null)
            {
                // check if this address is the same as the binding address
                if (!sourceAddress.Equals(sendRequestArgs.Address))
                {
                    var message = String.Format("{2} server response source {0} does not match targeted endpoint {1}.", sourceAddress, sendRequestArgs.Address, protocolName);
                    _Log.Debug(message);
                    RemoveTransaction(item);
                    return false;
                }

                // get other attributes
                XorMappedAddressAttribute xma = incomingStun.GetXorMappedAddress();

                if (isAllocation)
                {
                    try
                    {
                        AllocateRequest request = (AllocateRequest)sendRequestArgs.Message;
                        string relayPassword = sendRequestArgs.RelayPassword;
                        string unv = request.GetUsername() == null ? string.Empty : request.GetUsername().Value;
                        XorRelayedAddressAttribute xra = incomingStun.GetXorRelayedAddress();
                        LifetimeAttribute la = incomingStun.GetLifetime();

                        string realmString = request.GetRealm() == null ? string.Empty : request.GetRealm().Value;
                        string nonceString = request.GetNonce() == null ? string.Empty : request.GetNonce().Value;

                        // A wildcard relayed address is replaced by the address the response came
                        // from.
                        if (TransportAddress.IsAny(xra.IPAddress))
                        {
                            xra.IPAddress = sourceAddress.IPAddress;
                        }

                        // The foundation and candidate use UDP as their transport, while
                        // RelayProtocol records the TCP or TLS transport used to reach the server.
                        string foundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.Relayed, xra.IPAddress, sourceAddress, ProtocolType.Udp);

                        // DispatchStunMessage maps to the one-argument SendStunMessage, which
                        // applies TURN preprocessing, and DispatchApplicationData maps to
                        // SendApplicationData, so all traffic for the candidate uses this socket.
                        LocalRelayedCandidate lrdc = new LocalRelayedCandidate(Lock, foundation, ProtocolType.Udp, xra.IPAddress, xra.Port, xma.IPAddress, xma.Port, la.Lifetime, unv, relayPassword, nonceString, realmString, sendRequestArgs.Address, TransactionManager, GatherOptions.StunRequestTimeout)
                        {
                            AdapterSpeed = Socket.AdapterSpeed,
                            DispatchStunMessage = SendStunMessage,
                            DispatchApplicationData = SendApplicationData,
                            OnRelayStateChanged = ProcessRelayedCandidateStateChanged,
                            RelayProtocol = Protocol
                        };

                        long responseTime = Scheduler.GetCurrentTime();
                        int rtt = TransactionManager.CalculateInstantaneousRtt(false, successArgs, true, responseTime);
                        // A negative value means no round-trip time could be computed, so the
                        // candidate keeps its initial RTT values.
                        if (rtt >= 0)
                        {
                            lrdc.LastRelayServerRoundTripTime = rtt;
                            lrdc.SmoothedRelayServerRoundTripTime = TransactionManager.CalculateSmoothedRtt(rtt, lrdc.SmoothedRelayServerRoundTripTime);
                        }

                        // Stored before raising, so later OnStunRequest and OnIncomingData calls
                        // carry this candidate. Refresh scheduling starts only after the candidate
                        // has been announced.
                        LocalRelayedCandidate = lrdc;
                        RaiseLocalCandidate(lrdc);
                        lrdc.StartScheduleRefreshTransactions();
                    }
                    catch (Exception ex)
                    {
                        // A failure while building the candidate is only logged; the transaction
                        // is still removed and State is not changed.
                        var error = new Error(ErrorCode.IceLocalRelayedDatagramCandidateError, ex);
                        _Log.Debug(String.Format("Stream Socket Manager: Could not process TURN server response: {0}", error.GetDescription()));
                    }
                }

                // remove the stun listener upon success - otherwise error
                RemoveTransaction(item);
            }
            else
            {
                string nonce = null;
                string realm = null;
                
                // Number of requests already sent to this server IP, compared with
                // TurnAllocateRequestLimit to cap retries.
                int requests = NumberOfStunRequests[sendRequestArgs.Address.IPAddress];
                // Only an unauthorized reply to a request that carried neither nonce nor realm
                // leads to a retry with the server's values. A later unauthorized reply falls into
                // the terminal branch.
                if (isAllocation && e.Code == ErrorCode.StunUnauthorized && sendRequestArgs.Message.GetNonce() == null && sendRequestArgs.Message.GetRealm() == null)
                {
                    // then we are going to need to kick off another attempt with the auth attributes
                    UnauthorizedStunError unotherror = (UnauthorizedStunError)e;
                    if (unotherror.Nonce != null)
                        nonce = unotherror.Nonce.Value;
                    if (unotherror.Realm != null)
                        realm = unotherror.Realm.Value;
                }
                else if (e.Code == ErrorCode.StunStaleNonce)
                {
                    StaleNonceError sne = (StaleNonceError)e;
                    if (sne.Nonce != null)
                        nonce = sne.Nonce.Value;
                    if (sne.Realm != null)
                        realm = sne.Realm.Value;

                    var restartDetail = "";
                    if (requests < GatherOptions.TurnAllocateRequestLimit)
                    {
                        restartDetail = " Further attempts to establish server allocation will be made with an updated nonce.";
                    }
                    var message = String.Format("{3} server {0} reports error {1}.{2}", sourceAddress, e.GetDescription(), restartDetail, protocolName);
                    _Log.Debug(message);
                }
                else if (e.Code == ErrorCode.StunTryAlternate)
                {
                    TryAlternateStunError taError = (TryAlternateStunError)e;
                    // Points the stored request at the alternate server, so the retry below goes
                    // there.
                    sendRequestArgs.Address = new TransportAddress(taError.AlternateServer.IPAddress, taError.AlternateServer.Port);
                    var restartDetail = "";
                    if (requests < GatherOptions.TurnAllocateRequestLimit)
                    {
                        if (isAllocation)
                        {
                            restartDetail = " Attempts to establish server allocation with a new server will be made.";
                        }
                        else
                        {
                            restartDetail = " Attempts to establish server binding with a new server will be made.";
                        }
                    }
                    var message = String.Format("{2} server sent an instruction to try an alternate server {0}.{1}.", sendRequestArgs.Address, restartDetail, protocolName);
                    _Log.Debug(message);
                }
                else
                {
                    var message = "";

                    if (e.Code == ErrorCode.StunTurnAllocationMismatch)
                    {
                        // An allocation mismatch also notifies OnAllocationMismatchException with
                        // this manager before the manager fails.
                        message = String.Format("TURN allocate request to {0} from {1}: allocation mismatch detected.", sourceAddress, Socket.LocalIPAddress);
                        if (OnAllocationMismatchException != null)
                            OnAllocationMismatchException(this);
                    }
                    else
                    {
                        message = String.Format("{2} server {0} reports error {1}.", sourceAddress, e.GetDescription(), protocolName);
                    }

                    _Log.Debug(message);
                    RemoveTransaction(item);

                    Error = e;
                    State = IceGatheringState.Failed;

                    return false;
                }

                // Reached only by the retryable cases. Example: with a limit of 3 and 3 requests
                // already sent, 3 < 3 is false, so the manager fails instead of retrying.
                if (requests < GatherOptions.TurnAllocateRequestLimit)
                {
                    if (!String.IsNullOrEmpty(nonce))
                        sendRequestArgs.Message.SetNonce(new NonceAttribute(nonce));
                    if (!String.IsNullOrEmpty(realm))
                        sendRequestArgs.Message.SetRealm(new RealmAttribute(realm));

                    if (isAllocation)
                    {
                        // Starts a fresh allocate transaction with the same username and password,
                        // the possibly new address, and the nonce and realm just received.
                        ServerAllocate(
                            sendRequestArgs.Message.GetUsername().Value,
                            sendRequestArgs.RelayPassword,
                            sendRequestArgs.Address.IPAddress,
                            sendRequestArgs.Address.Port,
                            false,
                            nonce, realm,
                            SendAllocateMessage,
                            ProcessServerResponse,
                            SendAllocateTimedOut);
                    }

                    RemoveTransaction(item);
                }
                else
                {
                    Error = e;
                    State = IceGatheringState.Failed;
                }
            }

            return true;
        }

		/// <summary>
		/// Checks are made in this order: a binding request needs a BindingResponse, the
		/// transaction IDs must match, and an error response is mapped to a specific Error.
		/// DoProcessServerResponse casts that Error by its code. A null result means the response
		/// is valid.
		/// </summary>
		internal static Error ValidateResponse(SendMessageArgs sendRequestArgs, Message response, TransportAddress remoteAddress)
		{
			if (sendRequestArgs.Message is BindingRequest && !(response is BindingResponse))
			{
				return new Error(ErrorCode.StunInvalidResponseType, new Exception("Client generated a Stun Binding Request but received a message of the type other than Binding Response."));
			}
			if (!sendRequestArgs.Message.TransactionId.SequenceEquals(response.TransactionId))
			{
				return new Error(ErrorCode.StunInvalidTransactionId, new Exception(String.Format("Response transaction ID {0} does not match request transaction ID {1}.", response.TransactionId.ToHexString(), sendRequestArgs.Message.TransactionId.ToHexString())));
			}
			if (response.MessageType == Stun.MessageType.ErrorResponse)
			{
				var ec = response.GetErrorCode();
				if (ec == null)
				{
					return new Error(ErrorCode.StunInvalidErrorCode, new Exception("Error response received, but no error code was supplied."));
				}

				Error error = Stun.Error.CreateStunError(ec.Code, response);
				if (error != null)
				{
					return error;
				}

				return new Error(ErrorCode.StunUnknownStunErrorCode, new Exception(String.Format("Server responded with an unknown error code ({0}).", ec.Code.ToString())));
			}
			return null;
		}

		protected override Error SendApplicationData(DataBuffer buffer, Candidate remote, TransportAddress turnRelay)
		{
            // Sending is refused before gathering has started and after closing or failure; the
            // returned Error is not stored.
            if (State == IceGatheringState.Closed || State == IceGatheringState.Closing || State == IceGatheringState.Failed || State == IceGatheringState.New)
			{
				return new Error(ErrorCode.SocketManagerInvalidState, String.Format("Attempt to send message while Stream Socket Manager in {0} state.", State.ToString()));
			}
			// A null candidate or a null payload is only logged and returns null, so the caller
			// sees no error.
			if (remote == null)
			{
				_Log.Error(String.Format("Attempted to send payload data to null candidate.", new object[0]));
				return null;
			}
			if (buffer == null)
			{
				_Log.Error(String.Format("Attempted to send null payload data.", new object[0]));
				return null;
			}
			StreamSocket socket = Socket;
            if (socket == null)
			{
                Error = new Error(ErrorCode.SocketClosed, new Exception("Could not send application data: socket is closed."));
                State = IceGatheringState.Failed;
                return Error;
			}
			try
			{
                TransportAddress address = remote.TransportAddress;

                DataBuffer preprocessed = null;
                // TurnPreProcess may wrap the payload for turnRelay; the rewritten address is not
                // used afterwards, because the TCP connection fixes the destination.
                TurnPreProcess(buffer, address, turnRelay, out preprocessed, out address);

                if (!socket.IsClosed)
				{
                    // Passes no success or failure callbacks, so a later asynchronous send failure
                    // is not reported here; only exceptions thrown by the call reach the catch
                    // below.
                    socket.SendAsync(preprocessed, StreamSendTimeout, null, null);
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
                if (_Log.IsDebugEnabled)
                    _Log.Debug("Could not send on socket.", ex);
                Error = new Error(ErrorCode.SocketSendError, ex);
                State = IceGatheringState.Failed;
                return Error;
            }
            return null;
		}

		/// <summary>
		/// Returns false when the IP families differ or the manager is closed. For a server that is
		/// not TURN or has no address, it records and logs an error but returns true without
		/// connecting.
		/// </summary>
		public override bool Start(GatherOptions options)
		{
			lock (Lock)
			{
				// Starting while already gathering or complete throws instead of returning false.
				if (State == IceGatheringState.Gathering
					|| State == IceGatheringState.Complete)
				{
					string m = String.Format("Could not start Stream Socket Manager {1}: it is in {0} state.", State.ToString(), Id);
					_Log.Debug(m);
					throw new Exception(m);
				}

				try
				{
					// set the specified gather options
					GatherOptions = options;

					// early out if we have a local socket, its IP type mismatches, and vice versa
					string ls = Socket == null ? null : Socket.LocalIPAddress;
					string rs = ServerIPAddress;
					string ss = null;

					if (ls != null)
					{
						// IPv6 addresses are bracketed before the port is appended; this string is
						// used only in the log message.
						ss = (LocalNetwork.GetAddressType(ls) == AddressType.IPv6) ? "[" + ls + "]:" + Socket.LocalPort.ToString() : ls + ":" + Socket.LocalPort;
					}

					// Both addresses must exist and belong to the same family, so an IPv4 socket
					// is never pointed at an IPv6 server.
					if (ss == null || rs == null || (LocalNetwork.GetAddressType(ls) != LocalNetwork.GetAddressType(rs)))
					{
						var m = ss == null ? "Local socket ip address not set" : rs == null ? "Server socket ip address not set." : String.Format("Local socket {0} IP version does not match remote server {1} IP version.", ss, rs);
						_Log.Debug(m);
						Error = new Error(ErrorCode.SocketIPError, new Exception(m));
						State = IceGatheringState.Failed;
						return false;
					}

					if (State == IceGatheringState.New || State == IceGatheringState.Complete)
					{
						State = IceGatheringState.Gathering;
					}
					else
					{
						// Closed returns false here, while Failed leaves the state unchanged and
						// still goes on to connect below.
						if (State == IceGatheringState.Closed)
						{
							_Log.Error(String.Format("Stream socket manager in closed state when attempting to gather local candidates"));
							return false;
                        }
                    }

                    if (Server.IsTurn  && rs != null)
                    {
                        // The connect outcome arrives at OnTurnServerConnectedSuccess or
                        // OnTurnServerConnectedFailure.
                        Socket.ConnectAsync(Server.Host, rs, Server.Port, options.TcpConnectTimeout, OnTurnServerConnectedSuccess, OnTurnServerConnectedFailure);
                    }
                    else
                    {
                        Error = new Error(ErrorCode.IceInvalidServerAssignmentError, new Exception("Invalid TURN server assigned or server not resolved."));
                        _Log.Error(String.Format("Could not allocate on TURN server: {0}", Error.GetDescription()));
                    }
                }
                catch (Exception ex)
                {
                    var m = String.Format("Could not start Stream Socket Manager {0}:{1}.", Id, ex.ToString());
                    _Log.Debug(m);
                    throw ex;
                }
            }
			return true;
		}

        /// <summary>
        /// The Failed check stops a connect that finishes after a failure from starting an
        /// allocation. The receive loop is armed before the allocate is sent so the response can be
        /// read. The first allocate carries no nonce or realm; a 401 reply carrying them leads to
        /// the retry in DoProcessServerResponse.
        /// </summary>
        void OnTurnServerConnectedSuccess()
        {
            lock (Lock)
            {
                if (State != IceGatheringState.Failed) // this could have been killed during the connect, we don't want to overwrite the Error object
                {
                    DoReceive();
                    ServerAllocate(
                    Server.Username,
                    Server.Password,
                    Server.IPAddress,
                    Server.Port,
                    false,
                    null,
                    null,
                    SendAllocateMessage,
                    ProcessServerResponse,
                    SendAllocateTimedOut);
                
                }
            }
        }
       
        /// <summary>
        /// Removes the timed-out transaction and, unless the manager is already terminating, reuses
        /// the connect-failure path with timedOut true, which sets Failed.
        /// </summary>
        void SendAllocateTimedOut(ScheduledItem item)
        {
            RemoveTransaction(item);
            if (State != IceGatheringState.Closing && State != IceGatheringState.Closed && State != IceGatheringState.Failed)
            {
                var e = (SendMessageArgs)item.State;
                _Log.Warn(String.Format("Allocate request to {0}:{1} timed out.", e.Address.IPAddress, e.Address.Port.ToString()));
                OnTurnServerConnectedFailure(null, true);
            }
        }

        void OnTurnServerConnectedFailure(Exception ex, bool timedOut)
        {
            // Only the first failure is recorded; once the manager is closing, closed or failed,
            // the existing Error is kept.
            if (State != IceGatheringState.Closing && State != IceGatheringState.Closed && State != IceGatheringState.Failed)
            {
                var timedOutDetail = (timedOut == true) ? "timed out" : "failed";
                var port = Server.Port;
                Error = new Error(ErrorCode.IceLocalRelayedStreamCandidateError,
                    new Exception(String.Format("TCP TURN server connect request from {4}:{5} {1}.{0} Is a TCP socket listening on port {3} on server {2}? Is the TURN server reachable from this interface?",
                    ex == null ? "" : " " + ex.Message, timedOutDetail, Server.Url, port.ToString(), LocalIpAddress, LocalPort.ToString())));
                _Log.Warn(Error.GetDescription());
                State = IceGatheringState.Failed;
            }
        }

        void SendAllocateSuccess()
        {
        }

        /// <summary>
        /// The text "Socket closed" produced by TryDispatchStunMessage maps to SocketClosed, a
        /// timeout maps to a send error, and any other exception is wrapped as a send error. The
        /// request's own OnFailure runs when one exists; the manager fails in every case unless it
        /// is already Closed.
        /// </summary>
        void SendAllocateFailure(SendMessageArgs e, Exception exception, bool timedOut)
        {
            if (State != IceGatheringState.Closed)
            {
                Error = exception.Message.Equals("Socket closed") ? new Error(ErrorCode.SocketClosed, new Exception("Could not send allocate request over TCP connection: socket closed.")) : timedOut == true ? new Error(ErrorCode.SocketSendError, new Exception("Could not send allocate request over TCP connection: request timed out.")) : new Error(ErrorCode.SocketSendError, exception);
                var onFailure = e.OnFailure;
                var requestFailureArgs = new SendRequestFailureArgs
                {
                    CandidatePairId = e.CandidatePairId,
                    Error = Error,
                    Address = e.Address,
                    TurnRelay = e.TurnRelay
                };
                if (onFailure != null)
                {
                    onFailure(requestFailureArgs);
                }
                else
                {
                    _Log.Debug(String.Format("Unable to send request: {0}", requestFailureArgs.Error.GetDescription()));
                }
                State = IceGatheringState.Failed;
            }
        }

		/// <summary>
		/// Writes the scheduled item's invocation count into the transmit-counter attribute before
		/// each send or resend. The allocate goes straight to the server without TURN
		/// preprocessing.
		/// </summary>
		void SendAllocateMessage(ScheduledItem item)
		{
			var sendArgs = (SendMessageArgs)item.State;
			var m = sendArgs.Message;
			int sendCount = item.InvocationCount;
			m.SetTransactionTransmitCounter(new TransactionTransmitCounterAttribute(sendCount));

            SendStunMessage(sendArgs, false, SendAllocateSuccess, SendAllocateFailure);
		}

		/// <summary>
		/// Entry used by the relayed candidate: TURN preprocessing on and no callbacks.
		/// </summary>
		void SendStunMessage(SendMessageArgs context)
        {
            SendStunMessage(context, true, null, null);
        }

        void SendStunMessage(SendMessageArgs context, bool preprocessForRelay, Action0 onSuccess, Action3<SendMessageArgs,Exception,bool> onFailure)
        {
            TryDispatchStunMessage(context, preprocessForRelay, onSuccess, onFailure);
		}

        /// <summary>
        /// Serializes into a pooled buffer, applies TURN preprocessing when requested, and queues
        /// the send. The pooled buffer is freed in the finally block whether or not the send was
        /// queued. A socket closed before serialization reports "Socket closed" to onFailure. A
        /// socket that closes after serialization sends nothing and calls no callback.
        /// </summary>
        void TryDispatchStunMessage(SendMessageArgs e, bool preprocessForRelay, Action0 onSuccess, Action3<SendMessageArgs,Exception,bool> onFailure)
		{
			try
			{
				if (Socket.IsClosed)
				{
                    if(onFailure != null)
                        onFailure(e, new Exception("Socket closed"), false);
				}
				else
                {
                    var buffer = _DataBufferPool.Take(e.Message.GetLength());
                    try
                    {
                        e.Message.WriteTo(buffer);

                        var address = e.Address;
                        DataBuffer preprocessed = buffer;

                        if(preprocessForRelay)
                        {
                            TurnPreProcess(buffer, address, e.TurnRelay, out preprocessed, out address);
                        }

                        if (!Socket.IsClosed)
                        {
                            // The failure callback is adapted to add the SendMessageArgs that
                            // SendAllocateFailure needs.
                            if(onFailure != null)
                                Socket.SendAsync(preprocessed, StreamSendTimeout, onSuccess, (ex, b) => onFailure(e, ex, b));
                            else
                                Socket.SendAsync(preprocessed, StreamSendTimeout, onSuccess, null);
                        }
                    }
                    finally
                    {
                        buffer.Free();
                    }
                }
			}
			catch (Exception ex)
			{
                if (onFailure != null)
                    onFailure(e, ex, false);
            }
		}

        /// <summary>
        /// Success callback given to ServerAllocate for matched responses. Only binding and
        /// allocate responses are handled, and any exception is logged rather than passed back to
        /// the transaction manager.
        /// </summary>
        void ProcessServerResponse(SendRequestSuccessArgs e)
		{
			try
			{
                if (e.Response is BindingResponse || e.Response is AllocateResponse)
                {
                    DoProcessServerResponse(e);
                }
				else
				{
					_Log.Error("Currently unsupported TCP response received from server.");
				}
			}
			catch (Exception ex)
			{
				_Log.Error(ex.ToString());
			}
        }

        /// <summary>
        /// Marks the manager failed with SocketClosed unless it is already Closed, which also ends
        /// the receive loop. The receive buffer is freed after the lock is released.
        /// </summary>
        void RaiseClose()
        {
            lock (Lock)
            {
                if (State != IceGatheringState.Closed)
                {
                    Error = new Error(ErrorCode.SocketClosed, new Exception("Socket closed."));
                    State = IceGatheringState.Failed;
                }
            }
            _ReceiveBuffer.Free();
        }
		#endregion
    }
}
