/*
 * Serves one TCP connection, real or virtual, from a client to the TURN server. It reads bytes in
 * a loop, parses them into STUN requests and answers each request on the same socket. A connection
 * starts as Unknown: an allocate request makes it a control connection, and a connection-bind
 * request makes it a client-data connection. A connect request on a control connection
 * authenticates, records one peer address, picks a random connection ID and connects the
 * allocation to the peer asynchronously, carrying its context in TURNTcpConnectState. On success,
 * a 30-second timer waits for a connection-bind with that ID on a new connection. The server looks
 * up the control connection by ID and links the two, after which the data connection forwards raw
 * bytes without parsing them.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Carries one connect request across the asynchronous Allocation.Connect call. It is passed as
    /// the connect arguments' state and cast back in OnConnectSuccess or OnConnectFailure.
    /// </summary>
    internal class TURNTcpConnectState
    {
        #region Constructors

        public TURNTcpConnectState()
        {
        }

        #endregion

        #region Fields

        /// <summary>
        /// The same event arguments given to BeforeConnect, so AfterConnect is raised with the same
        /// object.
        /// </summary>
        public ServerEventArgs ServerArgs { get; set; }

        public STUNConnectRequest Request { get; set; }

        /// <summary>
        /// Stays null until the connect outcome is known, then holds the success or error response
        /// to send.
        /// </summary>
        public STUNMessage Response { get; set; }

        public SingleAction<STUNMessage> Callback { get; set; }

        /// <summary>
        /// Kept here because the success response is built in OnConnectSuccess, after Process has
        /// already returned and would no longer apply the key.
        /// </summary>
        public byte[] LongTermKeyBytes { get; set; }

        #endregion
    }

    internal class TURNTcpConnection : Dynamic
    {
        #region Constructors

        /// <summary>
        /// Exactly one of the two sockets is expected. When socket is null, virtualSocket supplies
        /// the addresses, and if both are null this throws. A ConnectionId of -1 means no
        /// connection ID is assigned.
        /// </summary>
        public TURNTcpConnection(Server server, TcpSocket socket, VirtualTcpSocket virtualSocket)
        {
            Server = server;
            Socket = socket;
            VirtualSocket = virtualSocket;
            Type = TURNTcpConnectionType.Unknown;
            ConnectionId = -1;
            ClientAddress = (Socket != null ? new TransportAddress(socket.RemoteIPAddress, socket.RemotePort) : new TransportAddress(virtualSocket.RemoteIPAddress, virtualSocket.RemotePort));
            ServerAddress = (Socket != null ? new TransportAddress(socket.LocalIPAddress, socket.LocalPort) : new TransportAddress(virtualSocket.LocalIPAddress, virtualSocket.LocalPort));
            PeerAddress = null;

            // Created once so the single reused TcpReceiveArgs always points at the same handlers.
            ReceiveSuccessEvent = new SingleAction<TcpReceiveSuccessArgs>(ReceiveSuccess);
            ReceiveFailureEvent = new SingleAction<TcpReceiveFailureArgs>(ReceiveFailure);
            ReceiveCompleteEvent = new SingleAction<TcpReceiveCompleteArgs>(ReceiveComplete);
        }

        #endregion

        #region Fields

        private object ListeningLock = new object();

        /// <summary>
        /// Set on a control connection once a connection-bind links its data connection.
        /// </summary>
        private TURNTcpConnection ClientDataConnection;
        /// <summary>
        /// Set on a client-data connection to the control connection's RelayBufferToPeer, which
        /// receives every raw buffer read.
        /// </summary>
        private SingleAction<byte[]> ClientDataCallback;

        private SingleAction<TcpReceiveSuccessArgs> ReceiveSuccessEvent;
        private SingleAction<TcpReceiveFailureArgs> ReceiveFailureEvent;
        private SingleAction<TcpReceiveCompleteArgs> ReceiveCompleteEvent;

        private bool Listening;

        private TcpReceiveArgs TcpReceiveArgs;
        private TURNTcpAllocation Allocation;
        /// <summary>
        /// Accumulates bytes across receives, so a STUN message split over several TCP reads is
        /// parsed only once it is complete.
        /// </summary>
        private ByteCollection ReceiveBuffer = new ByteCollection();
        /// <summary>
        /// Non-null only between a successful connect and either a matching bind or the timeout.
        /// UpdateWithClientDataConnection relies on it to accept a bind.
        /// </summary>
        private TimeoutTimer ReceiveConnectionBindTimer;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the server.
        /// </summary>
        public Server Server { get; private set; }

        /// <summary>
        /// Gets the client TCP socket.
        /// </summary>
        public TcpSocket Socket { get; private set; }

        /// <summary>
        /// Gets the client virtual TCP socket.
        /// </summary>
        public VirtualTcpSocket VirtualSocket { get; private set; }

        /// <summary>
        /// Gets the connection type.
        /// </summary>
        public TURNTcpConnectionType Type { get; private set; }

        /// <summary>
        /// Gets the connection ID.
        /// </summary>
        public long ConnectionId { get; private set; }

        /// <summary>
        /// Gets the client address.
        /// </summary>
        public TransportAddress ClientAddress { get; private set; }

        /// <summary>
        /// Gets the Server address.
        /// </summary>
        public TransportAddress ServerAddress { get; private set; }

        /// <summary>
        /// Gets the peer address.
        /// </summary>
        public TransportAddress PeerAddress { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Start listening.
        /// </summary>
        public void StartListening()
        {
            // The lock makes the flag check-and-set atomic, so repeated or concurrent calls start
            // only one receive loop.
            lock (ListeningLock)
            {
                if (Listening)
                {
                    return;
                }
                Listening = true;
            }

            DoReceive();
        }

        /// <summary>
        /// Indicates whether this connection is closed.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                // Checks whichever socket this connection was built with.
                return (Socket != null && Socket.IsClosed) || (VirtualSocket != null && VirtualSocket.IsClosed);
            }
        }

        private void DoReceive()
        {
            if (!IsClosed)
            {
                Receive();
            }
        }

        private void Receive()
        {
            try
            {
                if (TcpReceiveArgs == null)
                {
                    // Built once and reused for every receive, with no state object attached.
                    TcpReceiveArgs = new TcpReceiveArgs(null) { OnSuccess = ReceiveSuccessEvent, OnFailure = ReceiveFailureEvent, OnComplete = ReceiveCompleteEvent };
                }

                if (Socket != null)
                {
                    Socket.ReceiveAsync(TcpReceiveArgs);
                }
                else
                {
                    VirtualSocket.ReceiveAsync(TcpReceiveArgs);
                }
            }
            catch (System.Exception ex)
            {
                // A failure to even start a receive closes the socket. IsClosed then turns true,
                // so DoReceive and ReceiveComplete issue no further receives.
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not receive on server TCP socket. {0}", ex.Message));
                }

                if (Socket != null)
                {
                    Socket.Close();
                }
                else
                {
                    VirtualSocket.Close();
                }
            }
        }

        private void ReceiveSuccess(TcpReceiveSuccessArgs e)
        {
            try
            {
                // Any exception from parsing, processing or relaying is discarded here.
                ProcessBuffer(e.Buffer);
            }
            catch (System.Exception)
            {
            }
        }

        private void ReceiveFailure(TcpReceiveFailureArgs e)
        {
        }

        /// <summary>
        /// Keeps the loop going: each finished receive starts the next one unless the socket has
        /// closed.
        /// </summary>
        private void ReceiveComplete(TcpReceiveCompleteArgs e)
        {
            if (!IsClosed)
            {
                DoReceive();
            }
        }

        private void ProcessBuffer(byte[] buffer)
        {
            // On a client-data connection, every buffer goes as-is to the control connection's
            // callback; before a bind links it, buffers are dropped.
            if (Type == TURNTcpConnectionType.ClientData)
            {
                //pass entire buffer to peer (no parsing)
                if (ClientDataCallback != null)
                {
                    ClientDataCallback(buffer);
                }
            }
            else
            {
                ReceiveBuffer.AddRange(buffer);

                int parsedByteCount = 0;
                // The loop ends when ParseBytes returns null, leaving any trailing partial bytes
                // buffered for the next read. For example, if it parses a 40-byte message out of
                // 50 buffered bytes, those 40 bytes are removed and parsing retries on the
                // remaining 10.
                STUNMessage request = STUNMessage.ParseBytes(ReceiveBuffer.ToArray(), out parsedByteCount);
                while (request != null)
                {
                    // Consumed bytes are removed before handling, so the next parse starts at the
                    // following message.
                    ReceiveBuffer.RemoveRange(0, parsedByteCount);

                    Process(request, new SingleAction<STUNMessage>(ProcessBufferCallback));

                    request = STUNMessage.ParseBytes(ReceiveBuffer.ToArray(), out parsedByteCount);
                }
            }
        }

        /// <summary>
        /// A null response, given for indications that failed or for unhandled request types, sends
        /// nothing.
        /// </summary>
        private void ProcessBufferCallback(STUNMessage response)
        {
            if (response != null)
            {
                SendResponse(response);
            }
        }

        /// <summary>
        /// Dispatches on the request's runtime type. Each branch checks that the connection's Type
        /// allows the request and raises the Before event; a cancelled event yields an error
        /// response carrying args.CancelledError. Any exception becomes an exception response,
        /// except for indications. The callback normally runs at the end, but connect requests
        /// return early and get their callback later.
        /// </summary>
        private void Process(STUNMessage request, SingleAction<STUNMessage> callback)
        {
            STUNMessage response = null;

            try
            {
                ServerEventArgs args = new ServerEventArgs(Server, ClientAddress);
                byte[] longTermKeyBytes = null;

                if (request is STUNAllocateRequest)
                {
                    if (Log.IsDebugEnabled) Log.DebugFormat("Processing TCP allocate request from {0}.", ClientAddress.ToString());

                    // An allocate is accepted only on a fresh connection. Type changes to Control
                    // before the Before event, so even a cancelled or failed allocate fixes this
                    // connection as a control connection.
                    if (Type != TURNTcpConnectionType.Unknown)
                    {
                        throw new STUNBadRequestException();
                    }

                    Type = TURNTcpConnectionType.Control;

                    //add allocate info
                    args.AllocateInfo = new AllocateInfo(request);

                    if (Server.RaiseBeforeEvent(EventType.BeforeAllocate, ProtocolType.Tcp, args))
                    {
                        //process
                        TURNAllocation refAllocation = null;
                        response = Server.ProcessAllocateRequest((STUNAllocateRequest)request, ProtocolType.Tcp,
                            ServerAddress, null, null, ClientAddress, out longTermKeyBytes, out refAllocation);
                        // The allocation is kept only if it is a TCP allocation. Otherwise it
                        // stays null, and a later connect throws an allocation mismatch.
                        if (refAllocation is TURNTcpAllocation)
                        {
                            Allocation = (TURNTcpAllocation)refAllocation;
                        }

                        //add allocate info
                        args.AllocateInfo = new AllocateInfo(request, response);

                        //raise event
                        Server.RaiseAfterEvent(EventType.AfterAllocate, ProtocolType.Tcp, args);

                        if (Log.IsDebugEnabled) Log.DebugFormat("Processed TCP allocate request from {0}.", ClientAddress.ToString());
                    }
                    else
                    {
                        response = Server.CreateErrorResponse(request, ClientAddress, args.CancelledError);
                    }
                }
                else if (request is STUNRefreshRequest)
                {
                    if (Log.IsDebugEnabled) Log.DebugFormat("Processing TCP refresh request from {0}.", ClientAddress.ToString());

                    // Refresh, create-permission and connect requests are accepted only on a
                    // connection that an allocate made a control connection.
                    if (Type != TURNTcpConnectionType.Control)
                    {
                        throw new STUNBadRequestException();
                    }

                    //add refresh info
                    args.RefreshInfo = new RefreshInfo(request);

                    if (Server.RaiseBeforeEvent(EventType.BeforeRefresh, ProtocolType.Tcp, args))
                    {
                        //process
                        response = Server.ProcessRefreshRequest((STUNRefreshRequest)request, ClientAddress, out longTermKeyBytes);

                        //add refresh info
                        args.RefreshInfo = new RefreshInfo(request, response);

                        //raise event
                        Server.RaiseAfterEvent(EventType.AfterRefresh, ProtocolType.Tcp, args);

                        if (Log.IsDebugEnabled) Log.DebugFormat("Processed TCP refresh request from {0}.", ClientAddress.ToString());
                    }
                    else
                    {
                        response = Server.CreateErrorResponse(request, ClientAddress, args.CancelledError);
                    }
                }
                else if (request is STUNCreatePermissionRequest)
                {
                    if (Log.IsDebugEnabled) Log.DebugFormat("Processing TCP create-permission request from {0}.", ClientAddress.ToString());

                    if (Type != TURNTcpConnectionType.Control)
                    {
                        throw new STUNBadRequestException();
                    }

                    //add create permission info
                    args.CreatePermissionInfo = new CreatePermissionInfo(request);

                    if (Server.RaiseBeforeEvent(EventType.BeforeCreatePermission, ProtocolType.Tcp, args))
                    {
                        //process
                        response = Server.ProcessCreatePermissionRequest((STUNCreatePermissionRequest)request, ClientAddress, out longTermKeyBytes);

                        //add create permission info
                        args.CreatePermissionInfo = new CreatePermissionInfo(request, response);

                        //raise event
                        Server.RaiseAfterEvent(EventType.AfterCreatePermission, ProtocolType.Tcp, args);

                        if (Log.IsDebugEnabled) Log.DebugFormat("Processed TCP create-permission request from {0}.", ClientAddress.ToString());
                    }
                    else
                    {
                        response = Server.CreateErrorResponse(request, ClientAddress, args.CancelledError);
                    }
                }
                else if (request is STUNConnectRequest)
                {
                    if (Log.IsDebugEnabled) Log.DebugFormat("Processing TCP connect request from {0}.", ClientAddress.ToString());

                    if (Type != TURNTcpConnectionType.Control)
                    {
                        throw new STUNBadRequestException();
                    }

                    //add connect info
                    args.ConnectInfo = new ConnectInfo(request);

                    if(Server.RaiseBeforeEvent(EventType.BeforeConnect, ProtocolType.Tcp, args))
                    {
                        //process asynchronously
                        ProcessConnectRequest(new TURNTcpConnectState() { Request = (STUNConnectRequest)request, Response = null, ServerArgs = args, Callback = callback },
                            out longTermKeyBytes);
                        return;
                    }
                    else
                    {
                        response = Server.CreateErrorResponse(request, ClientAddress, args.CancelledError);
                    }
                }
                else if (request is STUNConnectionBindRequest)
                {
                    if (Log.IsDebugEnabled) Log.DebugFormat("Processing TCP connection-bind request from {0}.", ClientAddress.ToString());

                    // A connection-bind must be the first request on a new connection. Type
                    // changes to ClientData before the bind is checked, so ProcessBuffer stops
                    // parsing STUN on this connection even if the bind fails.
                    if (Type != TURNTcpConnectionType.Unknown)
                    {
                        throw new STUNBadRequestException();
                    }

                    Type = TURNTcpConnectionType.ClientData;

                    //add connection bind info
                    args.ConnectionBindInfo = new ConnectionBindInfo(request);

                    if (Server.RaiseBeforeEvent(EventType.BeforeConnectionBind, ProtocolType.Tcp, args))
                    {
                        //process
                        response = ProcessConnectionBindRequest((STUNConnectionBindRequest)request, out longTermKeyBytes);

                        //add connection bind info
                        args.ConnectionBindInfo = new ConnectionBindInfo(request, response);

                        //raise event
                        Server.RaiseAfterEvent(EventType.AfterConnectionBind, ProtocolType.Tcp, args);

                        if (Log.IsDebugEnabled) Log.DebugFormat("Processed TCP connection-bind request from {0}.", ClientAddress.ToString());
                    }
                    else
                    {
                        response = Server.CreateErrorResponse(request, ClientAddress, args.CancelledError);
                    }
                }

                //check if long-term
                if (longTermKeyBytes != null)
                {
                    //set message integrity on response
                    response.SetMessageIntegrity(new STUNMessageIntegrityAttribute(longTermKeyBytes));

                    //set fingerprint on response
                    response.SetFingerprint(new STUNFingerprintAttribute());
                }
            }
            catch (System.Exception ex)
            {
                //no response allowed for indication
                if (request.MessageType != STUNMessageType.Indication)
                {
                    // Indications never get a reply, so response stays null for them.
                    response = Server.CreateExceptionResponse(request, ClientAddress, ex);
                }
            }

            //invoke callback
            callback(response);
        }

        /// <summary>
        /// Shared by the success and failure paths, so AfterConnect is raised only once the peer
        /// connect outcome is known.
        /// </summary>
        private void ProcessConnectRequestCallback(TURNTcpConnectState state)
        {
            //add connect info
            state.ServerArgs.ConnectInfo = new ConnectInfo(state.Request, state.Response);

            //raise event (has to be after connection complete)
            Server.RaiseAfterEvent(EventType.AfterConnect, ProtocolType.Tcp, state.ServerArgs);

            if (Log.IsDebugEnabled) Log.DebugFormat("Processed TCP connect request from {0}.", ClientAddress.ToString());

            //invoke callback
            state.Callback(state.Response);
        }

        /// <summary>
        /// The nonce and credentials are checked under RelayOperation.Allocate. The key goes into
        /// the state for the later response. A control connection holds one peer at a time:
        /// PeerAddress is cleared only by a connect failure or a bind timeout, so a second connect
        /// before then fails.
        /// </summary>
        private void ProcessConnectRequest(TURNTcpConnectState state, out byte[] longTermKeyBytes)
        {
            STUNConnectRequest request = state.Request;

            Server.CheckNonce(request, ClientAddress, RelayOperation.Allocate);
            Server.Authenticate(request, ClientAddress, RelayOperation.Allocate, out longTermKeyBytes);
            state.LongTermKeyBytes = longTermKeyBytes;

            if (Allocation == null)
            {
                throw new STUNAllocationMismatchException();
            }

            STUNXorPeerAddressAttribute xorPeerAddress = request.GetXorPeerAddress();
            if (xorPeerAddress == null)
            {
                throw new STUNBadRequestException();
            }

            TransportAddress peerAddress = new TransportAddress(xorPeerAddress.IPAddress, xorPeerAddress.Port);
            if (PeerAddress != null)
            {
                if (Log.IsErrorEnabled) Log.ErrorFormat("Could not process TCP connect request for {0} to {1} - connection already exists to {2}.", ClientAddress.ToString(), peerAddress.ToString(), PeerAddress.ToString());

                throw new STUNConnectionAlreadyExistsException();
            }
            else
            {
                PeerAddress = peerAddress;
            }
            // Four random bytes read in network order become the ID that the client later presents
            // in its connection-bind.
            ConnectionId = BitAssistant.ToLongFromIntegerNetwork(Crypto.SecureRandom(4), 0); //4-byte ID

            //add to allocation and connect
            Allocation.Connect(new TcpConnectArgs(PeerAddress.IPAddress, PeerAddress.Port, state) { Timeout = 30000, OnSuccess = new SingleAction<TcpConnectSuccessArgs>(OnConnectSuccess), OnFailure = new SingleAction<TcpConnectFailureArgs>(OnConnectFailure) });
        }

        /// <summary>
        /// Builds the success response with the connection ID and, if the request used long-term
        /// credentials, integrity and fingerprint.
        /// </summary>
        private void OnConnectSuccess(TcpConnectSuccessArgs e)
        {
            TURNTcpConnectState state = (TURNTcpConnectState)e.State;
            STUNConnectRequest request = state.Request;

            if (Log.IsDebugEnabled) Log.DebugFormat("Processed TCP connect request from {0} to {1}.", ClientAddress.ToString(), PeerAddress.ToString());

            STUNConnectResponse response = new STUNConnectResponse(request.TransactionId, true);
            response.SetConnectionId(new STUNConnectionIdAttribute(ConnectionId));
            if (state.LongTermKeyBytes != null)
            {
                //set message integrity on response
                response.SetMessageIntegrity(new STUNMessageIntegrityAttribute(state.LongTermKeyBytes));

                //set fingerprint on response
                response.SetFingerprint(new STUNFingerprintAttribute());
            }
            state.Response = response;

            //start timeout for connection bind - client only has 30s to establish a new connection and issue a connection-bind
            ReceiveConnectionBindTimer = new TimeoutTimer(new SingleAction<object>(ReceiveConnectionBindTimeout), null);
            ReceiveConnectionBindTimer.Start(30000);

            ProcessConnectRequestCallback(state);
        }

        /// <summary>
        /// Clears the pending peer and ID so a new connect can be made. Nulling the timer makes any
        /// later bind for this ID fail.
        /// </summary>
        private void ReceiveConnectionBindTimeout(object state)
        {
            if (Log.IsErrorEnabled) Log.ErrorFormat("Peer data connection from {0} to {1} has timed out and is being removed.", ClientAddress.ToString(), PeerAddress.ToString());

            PeerAddress = null;
            ConnectionId = -1;
            ReceiveConnectionBindTimer = null;
        }

        /// <summary>
        /// A timeout and any other failure are logged differently but get the same
        /// connection-timeout-or-failure error response.
        /// </summary>
        private void OnConnectFailure(TcpConnectFailureArgs e)
        {
            TURNTcpConnectState state = (TURNTcpConnectState)e.State;
            STUNConnectRequest request = state.Request;

            if (e.TimedOut)
            {
                Log.ErrorFormat("Could not process TCP connect request for {0} to {1} - connection timed out.", ClientAddress.ToString(), PeerAddress.ToString());
            }
            else
            {
                Log.ErrorFormat("Could not process TCP connect request for {0} to {1} - connection failed ({2}).", ClientAddress.ToString(), PeerAddress.ToString(), e.Exception.Message);
            }

            PeerAddress = null;
            ConnectionId = -1;

            state.Response = Server.CreateExceptionResponse(request, ClientAddress, new STUNConnectionTimeoutOrFailureException());

            ProcessConnectRequestCallback(state);
        }

        /// <summary>
        /// Runs on the new connection. It finds the control connection by the connection ID in the
        /// request and asks it to adopt this connection; a missing attribute, an unknown ID or a
        /// rejected link is treated as a bad request.
        /// </summary>
        private STUNMessage ProcessConnectionBindRequest(STUNConnectionBindRequest request, out byte[] longTermKeyBytes)
        {
            Server.CheckNonce(request, ClientAddress, RelayOperation.Allocate);
            Server.Authenticate(request, ClientAddress, RelayOperation.Allocate, out longTermKeyBytes);

            STUNConnectionIdAttribute connectionId = request.GetConnectionId();
            if (connectionId == null)
            {
                throw new STUNBadRequestException();
            }

            TURNTcpConnection controlConnection = null;
            if (!Server.TryGetTcpConnection(connectionId.ConnectionId, out controlConnection))
            {
                throw new STUNBadRequestException();
            }

            //add connection to control connection
            if (!controlConnection.UpdateWithClientDataConnection(this))
            {
                throw new STUNBadRequestException();
            }

            return new STUNConnectionBindResponse(request.TransactionId, true);
        }

        public bool UpdateWithClientDataConnection(TURNTcpConnection clientDataConnection)
        {
            if (Type != TURNTcpConnectionType.Control)
            {
                throw new System.Exception("Only control connections can be updated with a client data connection.");
            }

            // Read once into a local, so a timeout that nulls the field concurrently cannot cause
            // a null dereference between the check and Stop. A missing timer, or Stop reporting
            // false, rejects the bind.
            TimeoutTimer receiveConnectionBindTimer = ReceiveConnectionBindTimer;
            if (receiveConnectionBindTimer == null || !receiveConnectionBindTimer.Stop())
            {
                return false;
            }

            ClientDataConnection = clientDataConnection;

            // Routes every raw buffer later read on the data connection into this control
            // connection's RelayBufferToPeer.
            ClientDataConnection.UpdateWithClientDataCallback(new SingleAction<byte[]>(RelayBufferToPeer));

            return true;
        }

        public void UpdateWithClientDataCallback(SingleAction<byte[]> clientDataCallback)
        {
            if (Type != TURNTcpConnectionType.ClientData)
            {
                throw new System.Exception("Only client data connections can be updated with a client data callback.");
            }

            ClientDataCallback = clientDataCallback;
        }

        /// <summary>
        /// Called from the data connection's ProcessBuffer, so an exception thrown here reaches
        /// that connection's ReceiveSuccess.
        /// </summary>
        private void RelayBufferToPeer(byte[] buffer)
        {
            if (Type != TURNTcpConnectionType.Control)
            {
                throw new System.Exception("Only control connections can relay data to a peer connection.");
            }
        }

        /// <summary>
        /// Serializes the response and writes it on whichever socket this connection was built
        /// with.
        /// </summary>
        private void SendResponse(STUNMessage response)
        {
            if (Socket != null)
            {
                Socket.Send(response.GetBytes());
            }
            else
            {
                VirtualSocket.Send(response.GetBytes());
            }
        }

        #endregion
    }
}
