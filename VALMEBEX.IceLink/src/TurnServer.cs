using VALMEBEX.IceLink.Stun;
using VALMEBEX.IceLink.Stun.Turn;
using VALMEBEX.IceLink.Turn;
using System;
using System.Collections.Generic;
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a TURN server.
    /// </summary>
    public class TurnServer : StunServer
    {
        /// <summary>
        /// Gets the nonce that requests must provide to receive TURN responses if
        /// the StaleNonceSecurity property is true. This value will be refreshed
        /// approximately once an hour.
        /// </summary>
        public string Nonce { get; private set; }

        /// <summary>
        /// Gets or sets the server's realm (also known as its hash space). This property
        /// must be set before calling Start. If left blank, a suitable value will be
        /// auto-generated.
        /// </summary>
        public string Realm { get; set; }

        private Function1<TurnAuthArgs, TurnAuthResult> AuthCallback;
        
        private TimeoutTimer NonceTimer;

        private const int SecondsPerMinute = 60;

        private int NextUdpPort;

        /// <summary>
        /// Gets the logging label.
        /// </summary>
        protected override string Label
        {
            get { return "TURN"; }            
        }

        /// <summary>
        /// Gets or sets the minimum port number for new allocations. Valid ports
        /// are between 49,152 and 65,535. The default is 49,152.
        /// </summary>
        public int AllocationPortMin
        {
            get
            {
                return _AllocationPortMin;
            }
            set
            {
                // Only the 1..65535 range is checked here. Min <= Max is enforced in Start.
                if (value <= 0 || value >= 65536)
                {
                    throw new Exception("Value must be greater than 0 and less than 65,536.");
                }
                _AllocationPortMin = value;
            }
        }
        private int _AllocationPortMin = 49152;

        /// <summary>
        /// Gets or sets the maximum port number for new allocations. Valid ports
        /// are between 49,152 and 65,535. The default is 65,535.
        /// </summary>
        public int AllocationPortMax
        {
            get
            {
                return _AllocationPortMax;
            }
            set
            {
                if (value <= 0 || value >= 65536)
                {
                    throw new Exception("Value must be greater than 0 and less than 65,536.");
                }
                _AllocationPortMax = value;
            }
        }
        private int _AllocationPortMax = 65535;
        
        /// <summary>
        /// Gets the number of active allocations.
        /// </summary>
        public int AllocationCount
        {
            get
            {
                lock (AllocationsLock)
                {
                    return AllocationsByClientAddress.Count;
                }
            }
        }

        /// <summary>
        /// Gets or sets the default lifetime of new allocations, in seconds. Valid
        /// values are between 600 and 3,600; the default is 600. This will be bounded by 
        /// MinAllocateLifetime and MaxAllocateLifetime on set, inclusively.
        /// </summary>
        public long DefaultAllocateLifetime
        {
            get
            {
                return _DefaultAllocateLifetime;
            }
            set
            {
                // Clamped against the current min and max. Setting MaxAllocateLifetime lower
                // afterwards does not re-clamp this value.
                _DefaultAllocateLifetime = MathAssistant.Min(MaxAllocateLifetime, MathAssistant.Max(MinAllocateLifetime, value));
            }
        }
        private long _DefaultAllocateLifetime = 600;

        /// <summary>
        /// Gets or sets whether to force allocations to use the DefaultAllocateLifetime
        /// property regardless of the client's request.
        /// </summary>
        public bool ForceDefaultAllocateLifetime { get; set; }

        /// <summary>
        /// Gets the minimum lifetime for new allocations, in seconds. The value is 600.
        /// </summary>
        public long MinAllocateLifetime
        {
            get { return 600; }
        }
        
        /// <summary>
        /// Gets or sets the Maximum lifetime of new allocations, in seconds. Valid
        /// values are between 600 and 3,600; the default is 3,600. This will be bounded by 
        /// MinAllocateLifetime on set, inclusively.
        /// </summary>
        public long MaxAllocateLifetime
        {
            get
            {
                return _MaxAllocateLifetime;
            }
            set
            {
                // The value is only floored at 600. Nothing caps it at 3600 despite the documented
                // range.
                _MaxAllocateLifetime = MathAssistant.Max(MinAllocateLifetime, value);
            }
        }
        private long _MaxAllocateLifetime = 3600;

        /// <summary>
        /// Gets or sets the default lifetime of refreshed allocations, in seconds. Valid
        /// values are between 600 and 3,600; the default is 600. This will be bounded by 
        /// MinRefreshLifetime and MaxRefreshLifetime on set, inclusively.
        /// </summary>
        public long DefaultRefreshLifetime
        {
            get
            {
                return _DefaultRefreshLifetime;
            }
            set
            {
                _DefaultRefreshLifetime = MathAssistant.Min(MaxRefreshLifetime, MathAssistant.Max(MinRefreshLifetime, value));
            }
        }
        private long _DefaultRefreshLifetime = 600;

        /// <summary>
        /// Gets or sets whether to force refreshes to use the DefaultRefreshLifetime
        /// property regardless of the client's request.
        /// </summary>
        public bool ForceDefaultRefreshLifetime { get; set; }

        /// <summary>
        /// Gets the minimum lifetime for refreshed allocations, in seconds. The value is 600.
        /// </summary>
        public long MinRefreshLifetime
        {
            get { return 600; }
        }

        /// <summary>
        /// Gets or sets the maximum lifetime for refreshed allocations, in seconds. Valid
        /// values are between 600 and 3,600; the default is 3,600. This will be bounded by 
        /// MinRefreshLifetime on set, inclusively.
        /// </summary>
        public long MaxRefreshLifetime
        {
            get
            {
                return _MaxRefreshLifetime;
            }
            set
            {
                _MaxRefreshLifetime = MathAssistant.Max(MinRefreshLifetime, value);
            }
        }
        private long _MaxRefreshLifetime = 3600;

        /// <summary>
        /// Gets or sets whether the nonce that requests must use to receive TURN responses 
        /// will periodically change approximately once an hour.
        /// </summary>
        public bool StaleNonceSecurity { get; set; }
        
        /// <summary>
        /// Gets or sets the CIDRs that are forbidden as allocation peer addresses.
        /// </summary>
        public string[] ForbiddenPeerCidrs 
        {
            get { return _ForbiddenPeerCidrs; }
            set 
            {
                // null is stored as an empty list. The string and parsed arrays are assigned only
                // after every entry parses, so a bad CIDR throws and leaves the old lists in
                // place.
                string[] cidrs = value;
                if (cidrs == null)
                {
                    cidrs = new string[]{};
                }
                int cidrsLength = cidrs.Length;
                IPNetwork[] networks = new IPNetwork[cidrsLength];
                for (int i = 0; i < cidrsLength; i++)
                {
                    networks[i] = IPNetwork.Parse(cidrs[i]);
                }
                _ForbiddenPeerCidrs = cidrs;
                _ForbiddenPeerNetworks = networks;
            }
        }
        private string[] _ForbiddenPeerCidrs = new string[] { };
        private IPNetwork[] _ForbiddenPeerNetworks = new IPNetwork[] { };

        /// <summary>
        /// The mask 192 keeps only the top two bits of the first byte. A value of 0 marks a STUN
        /// message, and 0b01 marks ChannelData, whose channel numbers run from 0x4000 to 0x7FFF.
        /// </summary>
        private byte RequestBitmask = BitAssistant.CastByte((byte)192);

        private Dictionary<int, Allocation> AllocationsByLocalPort = new Dictionary<int, Allocation>();
        private Dictionary<string, Allocation> AllocationsByClientAddress = new Dictionary<string, Allocation>();
        private object AllocationsLock = new object();

        private Dictionary<string, DatagramSocket> Reservations = new Dictionary<string, DatagramSocket>();
        private object ReservationsLock = new object();
        
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(TurnServer));

        private static object NextUdpPortLock = new object();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="TurnServer" /> class.
        /// </summary>
        /// <param name="authCallback">The authentication callback.</param>
        public TurnServer(Function1<TurnAuthArgs, TurnAuthResult> authCallback)
        {
            License.CheckKey();
            // The realm is 16 characters cut from the Base64 of a random GUID. It can be
            // overridden before Start.
            this.Realm = TurnServer.GenerateRealm();
            this.AuthCallback = authCallback;
            // Goes through the setter so both forbidden lists start empty and non-null.
            this.ForbiddenPeerCidrs = null;
        }

        /// <summary>
        /// Starts the server.
        /// </summary>
        /// <param name="udpAddresses">The IP addresses and ports to listen on.</param>
        /// <param name="tcpAddresses">The IP addresses and ports to listen on.</param>
        /// <param name="tlsAddresses">The IP addresses and ports to listen on.</param>
        public override bool Start(ServerAddress[] udpAddresses, ServerAddress[] tcpAddresses, ServerAddress[] tlsAddresses)
        {
            // Both bounds are checked against each other only here, because each setter checks
            // only its own value.
            if (this.AllocationPortMin > this.AllocationPortMax) { throw new Exception("AllocationPortMin cannot be greater than AllocationPortMax."); }
            if (base.Start(udpAddresses, tcpAddresses, tlsAddresses))
            {
                // The first nonce is created on start, and each timer tick creates the next one
                // with a new one-hour timer.
                this.ProcessNonce();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the server. All remaining allocations will be internally cleaned up.
        /// </summary>
        public override bool Stop()
        {
            if (base.Stop())
            {
                // The timer is stopped before allocations are torn down. A tick that has already
                // fired can still replace it.
                this.NonceTimer.Stop();
                this.RemoveReservations();
                this.RemoveAllocations();
                return true;
            }
            return false;
        }

        private void NonceTimerCallback(object state)
        {
            this.ProcessNonce();
        }

        /// <summary>
        /// Replaces the nonce and schedules the next rotation one hour away. The older timer
        /// reference is simply overwritten.
        /// </summary>
        private void ProcessNonce()
        {
            this.Nonce = this.GenerateNonce();
            if (Log.IsInfoEnabled && this.StaleNonceSecurity)
            {
                Log.Info(string.Format("Nonce updated. ({0})", this.Nonce));
            }
            this.NonceTimer = new TimeoutTimer((state) =>
            {
                this.NonceTimerCallback(state);
            },
            null);
            try
            {
                this.NonceTimer.Start(1000 * 60 * 60);
            }
            catch (Exception exc)
            {
                Log.Error("Could not start nonce timer.", exc);
            }
        }

        private string GenerateNonce()
        {
            return Base64.Encode(Guid.NewGuid().ToByteArray());
        }

        private static string GenerateRealm()
        {
            return Base64.Encode(Guid.NewGuid().ToByteArray()).Substring(0, 16);
        }
        
        /// <summary>
        /// Processes the buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="udpServerSocket">The UDP server socket.</param>
        /// <param name="tcpServerSocket">The TCP server socket.</param>
        /// <param name="localAddress">The local address.</param>
        /// <param name="remoteAddress">The client (remote) address.</param>
        /// <param name="readLength">Length of the read.</param>
        /// <returns>True if the buffer is handled; otherwise, False if the buffer is dropped.</returns>
        protected override bool ProcessBuffer(DataBuffer buffer, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out int readLength)
        {
            // https://tools.ietf.org/html/rfc5766#section-11.4
            // Messages between the client and server MUST be STUN messages (either TURN
            // messages or channel messages)...

            if (buffer.Length > 0)
            {
                // mask off the non-used bits in the packet type
                int packetType = buffer.Read8(0) & this.RequestBitmask;

                // https://tools.ietf.org/html/rfc5766#section-11
                // TURN channel messages have the following format:
                // 0                   1                   2                   3
                // 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
                // +-------------------------------+-------------------------------+
                // |         Channel Number        |            Length             |
                // +-------------------------------+-------------------------------+
                // |                                                               |
                // /                       Application Data                        /
                // /                                                               /
                // |                                                               |
                // |                               +-------------------------------+
                // |                               |
                // +-------------------------------+

                if (packetType == 0b01000000 && buffer.Length >= 4)
                {
                    // read channel number and length
                    int channelNumber = buffer.Read16(0);
                    int length = buffer.Read16(2);

                    // validate that there is enough data in buffer for expected length
                    int channelDataLength = 4 + length;
                    // A ChannelData frame shorter than its header claims is dropped, and
                    // readLength is 0. Example: length 10 needs at least 14 bytes in the buffer.
                    if (channelDataLength <= buffer.Length)
                    {
                        this.ProcessChannelData(buffer.Subset(4, length), channelNumber, remoteAddress);
                        // Over TCP the consumed length is rounded up to a 4-byte boundary.
                        // Example: 4 + 5 = 9 becomes 12, so the next frame starts after the
                        // padding.
                        readLength = channelDataLength;

                        // now pad for TCP...
                        if (tcpServerSocket != null)
                        {
                            // https://tools.ietf.org/html/rfc5766#section-11.5
                            // In TCP and TLS-over-TCP, the ChannelData message MUST be padded to
                            // a 4-byte boundary...

                            // either add no padding or add up to 3 bytes
                            int padding = readLength % 4;
                            if (padding > 0)
                            {
                                readLength += (4 - padding);
                            }
                        }

                        return true;
                    }
                }
                // For everything except channel messages...
                else if (packetType == 0)
                {
                    // Any other top-bit pattern (0b10 or 0b11) falls through and is dropped with
                    // readLength 0.
                    return base.ProcessBuffer(buffer, udpServerSocket, tcpServerSocket, localAddress, remoteAddress, out readLength);
                }
            }

            readLength = 0;
            return false;
        }
        
        /// <summary>
        /// Processes the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="udpServerSocket">The UDP server socket.</param>
        /// <param name="tcpServerSocket">The TCP server socket.</param>
        /// <param name="localAddress">The local address.</param>
        /// <param name="remoteAddress">The server (remote) address.</param>
        /// <returns></returns>
        protected override Message Process(Message request, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress)
        {
            // The log texts say "UDP" for every transport. The real transport is carried only by
            // the prefix.
            bool udp = tcpServerSocket == null ? true : false;
            bool tls = !udp && tcpServerSocket.Secure ? true : false;
            string prefix = this.GetPrefix(udp, tls);

            string origin = String.Empty;

            Message response = null;
            try
            {
                byte[] longTermKeyBytes = null;

                if (request is SendIndication)
                {
                    this.ProcessSendIndication((SendIndication)request, remoteAddress);
                    // NOTE: send-indications do not receive responses per spec.
                }
                else if (request is AllocateRequest)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processing UDP allocate request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                    response = this.ProcessAllocateRequest((AllocateRequest)request, ProtocolType.Udp, udpServerSocket, tcpServerSocket, localAddress, remoteAddress, out longTermKeyBytes);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processed UDP allocate request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                }
                else if (request is RefreshRequest)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processing UDP refresh request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                    response = this.ProcessRefreshRequest((RefreshRequest)request, remoteAddress, out longTermKeyBytes);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processed UDP refresh request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                }
                else if (request is CreatePermissionRequest)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processing UDP create-permission request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                    response = this.ProcessCreatePermissionRequest((CreatePermissionRequest)request, remoteAddress, out longTermKeyBytes);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processed UDP create-permission request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                }
                else if (request is ChannelBindRequest)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processing UDP channel-bind request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                    response = this.ProcessChannelBindRequest((ChannelBindRequest)request, remoteAddress, out longTermKeyBytes);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("{0}Processed UDP channel-bind request from {1}{2}.", prefix, remoteAddress.ToString(), origin));
                    }
                }
                else
                {
                    response = base.Process(request, udpServerSocket, tcpServerSocket, localAddress, remoteAddress);
                }

                // Integrity and fingerprint are added only when authentication produced a key.
                // Error responses from a failed nonce or auth check therefore go out unsigned.
                // SendIndication leaves the response null and never reaches here with a key.
                if (longTermKeyBytes != null)
                {
                    response.SetMessageIntegrity(new MessageIntegrityAttribute(longTermKeyBytes));
                    response.SetFingerprint(new FingerprintAttribute());
                }
            }
            catch (Exception exc)
            {
                // Any exception while processing becomes a server-error response carrying the
                // exception message, so the client still gets an answer.
                response = this.CreateExceptionResponse(request, remoteAddress, new ServerError(exc.Message));
            }

            // https://tools.ietf.org/html/rfc5766#section-6.4
            // If the transaction transmit counter is present in
            // the request, the server MUST copy the contents of this attribute to the
            // response.

            if (response != null)
            {
                // This runs for error responses too, because the catch above always sets a
                // response.
                TransactionTransmitCounterAttribute ttc = request.GetTransactionTransmitCounter();
                if (ttc != null)
                {
                    response.SetTransactionTransmitCounter(ttc);
                }
            }

            return response;
        }

        /// <summary>
        /// Creates the exception response.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="remoteAddress">The client (remote) address.</param>
        /// <param name="error">The error.</param>
        /// <returns>Message.</returns>
        protected override Message CreateExceptionResponse(Message request, TransportAddress remoteAddress, Stun.Error error)
        {
            Message response = base.CreateExceptionResponse(request, remoteAddress, error);

            int stunCode = error.StunCode;

            // If the response is due to an auth exception, add the nonce and realm.
            if (stunCode == 401 || stunCode == 438)
            {
                if (this.Nonce != null)
                {
                    response.SetNonce(new NonceAttribute(this.Nonce));
                }
                if (this.Realm != null)
                {
                    response.SetRealm(new RealmAttribute(this.Realm));
                }
            }

            return response;
        }

        internal Stun.Error CheckNonce(Message request, TransportAddress remoteAddress, TurnAuthOperation operation)
        {
            bool missingNonce = false;
            // A request with no nonce gets 401 so the client learns the realm and nonce. A wrong
            // nonce gets 438 so the client retries with the fresh one.
            if (!this.CheckNonce(request, out missingNonce))
            {
                if (missingNonce)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("Could not process {0} request for {1} - missing nonce.", this.GetOperationName(operation), remoteAddress.ToString()));
                    }
                    return new UnauthorizedStunError();
                }
                else
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("Could not process {0} request for {1} - stale nonce.", this.GetOperationName(operation), remoteAddress.ToString()));
                    }
                    return new StaleNonceError();
                }
            }
            return null;
        }

        internal bool CheckNonce(Message request, out bool missingNonce)
        {
            // With StaleNonceSecurity off, the nonce is not checked at all, even though one is
            // still generated and advertised.
            if (!this.StaleNonceSecurity)
            {
                missingNonce = false;
                return true;
            }

            NonceAttribute attrNonce = request.GetNonce();
            if (attrNonce == null)
            {
                missingNonce = true;
                return false; 
            }

            missingNonce = false;
            // Only the current nonce is accepted. After the hourly rotation, requests carrying the
            // previous value get 438 until the client picks up the new one.
            return attrNonce.Value == this.Nonce;
        }
        
        internal Stun.Error Authenticate(Message request, TransportAddress remoteAddress, TurnAuthOperation operation, out byte[] longTermKeyBytes)
        {
            bool missingCredentials = false;
            if (!this.TryAuthenticate(request, operation, out missingCredentials, out longTermKeyBytes))
            {
                // Missing credentials are the normal first leg of the challenge, so only a real
                // failure is logged as a warning. Both cases return 401.
                if (!missingCredentials)
                {
                    if (Log.IsWarnEnabled)
                    {
                        Log.Warn(String.Format("Could not process {0} request for {1} - authentication failed.", this.GetOperationName(operation), remoteAddress.ToString()));
                    }
                }
                return new UnauthorizedStunError();
            }
            return null;
        }

        internal bool TryAuthenticate(Message request, TurnAuthOperation operation, out bool missingCredentials, out byte[] longTermKeyBytes)
        {
            UsernameAttribute attrUsername = request.GetUsername();
            RealmAttribute attrRealm = request.GetRealm();
            MessageIntegrityAttribute attrMessageIntegrity = request.GetMessageIntegrity();

            if (attrUsername == null || attrRealm == null || attrMessageIntegrity == null)
            {
                missingCredentials = true; 
                longTermKeyBytes = null;
                return false;
            }
            else
            {
                missingCredentials = false;
            }

            // With no callback set, every authenticated request fails.
            var callback = this.AuthCallback;
            if (callback != null)
            {
                var args = new TurnAuthArgs(attrUsername.Value, attrRealm.Value, operation);
                TurnAuthResult authResult = callback.Invoke(args);

                if (authResult == null)
                {
                    longTermKeyBytes = null;
                    return false;
                }
                else
                {
                    // A plain password takes precedence. The key is derived from the username and
                    // realm the request sent, not from the server's Realm property.
                    if (authResult.Password != null)
                    {
                        longTermKeyBytes = Stun.Utility.CreateLongTermKey(attrUsername.Value, attrRealm.Value, authResult.Password);
                    }
                    else
                    {
                        longTermKeyBytes = authResult.LongTermKeyBytes;
                    }
                    return attrMessageIntegrity.IsValid(longTermKeyBytes);
                }
            }
            // Reached only when no callback is set.
            longTermKeyBytes = null;
            return false;
        }

        /// <summary>
        /// The request was already authenticated. This only checks that the same username and realm
        /// created the allocation, so one user cannot change another's allocation from the same
        /// client address.
        /// </summary>
        private bool Authorize(Allocation allocation, Message request)
        {
            UsernameAttribute attrUsername = request.GetUsername();
            RealmAttribute attrRealm = request.GetRealm();
            MessageIntegrityAttribute attrMessageIntegrity = request.GetMessageIntegrity();

            if (attrUsername == null || attrRealm == null || attrMessageIntegrity == null)
            {
                return false; 
            }

            return allocation.Username == attrUsername.Value && allocation.Realm == attrRealm.Value;
        }
        
        private string GetOperationName(TurnAuthOperation operation)
        {
            switch (operation)
            {
                case TurnAuthOperation.Allocate: return "Allocate";
                case TurnAuthOperation.CreatePermission: return "Create-Permission";
                case TurnAuthOperation.Refresh: return "Refresh";
                default: return "Unknown";
            }
        }
        
        /// <summary>
        /// Overload used by Process, which discards the allocation it creates.
        /// </summary>
        private Message ProcessAllocateRequest(AllocateRequest request, ProtocolType protocolType, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out byte[] longTermKeyBytes)
        {
            Allocation allocation = null;
            return this.ProcessAllocateRequest(request, protocolType, udpServerSocket, tcpServerSocket, localAddress, remoteAddress, out longTermKeyBytes, out allocation);
        }
        
        private Message ProcessAllocateRequest(AllocateRequest request, ProtocolType protocolType, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out byte[] longTermKeyBytes, out Allocation allocation)
        {
            Stun.Error error = null;
            longTermKeyBytes = null;
            allocation = null;
            
            // Check nonce.
            {
                // The nonce is checked before authentication, so a stale nonce is reported as 438
                // without calling the auth callback.
                error = this.CheckNonce(request, remoteAddress, TurnAuthOperation.Allocate);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            // Perform authentication.
            {
                error = this.Authenticate(request, remoteAddress, TurnAuthOperation.Allocate, out longTermKeyBytes);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            RequestedTransportAttribute attrRequestedTransport = request.GetRequestedTransport();
            ReservationTokenAttribute attrReservationToken = request.GetReservationToken();
            EvenPortAttribute attrEvenPort = request.GetEvenPort();
            LifetimeAttribute attrLifetime = request.GetLifetime();
            UsernameAttribute attrUsername = request.GetUsername();
            RealmAttribute attrRealm = request.GetRealm();
            MessageIntegrityAttribute attrMessageIntegrity = request.GetMessageIntegrity();

            // The whole check-then-create sequence runs under AllocationsLock. Two concurrent
            // allocates from one client address cannot both create an allocation.
            lock (this.AllocationsLock)
            {
                // Check for existing allocation.
                Allocation existingAllocation = null;
                if (this.TryGetAllocationByClientAddress(remoteAddress, out existingAllocation))
                {
                    // A retransmitted request (same transaction id) gets the same success response
                    // again. A new transaction from an address that already has an allocation gets
                    // 437.
                    if (existingAllocation.TransactionId.SequenceEquals(request.TransactionId))
                    {
                        int existingLocalPort = existingAllocation.LocalPort;
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(String.Format("Socket already allocated on port {0} for {1}.",
                                existingLocalPort.ToString(), remoteAddress.ToString()));
                        }
                        allocation = existingAllocation;
                        return this.CreateAllocateResponse(request, existingAllocation, remoteAddress);
                    }
                    else
                    {
                        string message = string.Format("Could not process allocate request for {0} - allocation already exists (mismatch).",
                            remoteAddress.ToString());
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(message);
                        }
                        error = new AllocationMismatchError(message);
                        return this.CreateExceptionResponse(request, remoteAddress, error);
                    }
                }

                // Check requested transport protocol.
                {
                    if (attrRequestedTransport == null)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(String.Format("Could not process allocate request for {0} - no requested transport.",
                                remoteAddress.ToString()));
                        }
                        return this.CreateExceptionResponse(request, remoteAddress, new BadRequestError());
                    }
                    else if (attrRequestedTransport.Protocol != RequestedTransportAttribute.UdpProtocol)
                    {
                        string message = string.Format("Could not process allocate request for {0} - requested transport protocol is not UDP.", 
                            remoteAddress.ToString());
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(message);
                        }
                        return this.CreateExceptionResponse(request, remoteAddress, new UnsupportedTransportProtocolError(message));
                    }
                }

                // https://tools.ietf.org/html/rfc5766#section-6.2
                // If the request contains both an EVEN-PORT and a RESERVATION-TOKEN attribute, then the server
                // replies with a 400 (Bad Request) Allocate error response.

                if (attrReservationToken != null && attrEvenPort != null)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("Could not process allocate request for {0} - reservation token cannot be sent with even-port attribute.",
                            remoteAddress.ToString()));
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, new BadRequestError());
                }

                // https://tools.ietf.org/html/rfc5766#section-6.2
                // 3.  The server checks if the request contains a LIFETIME attribute
                //     with a valid value; if the request does not contain the LIFETIME
                //     attribute, the server supplies a default value.  The requested
                //     lifetime is inspected further in Step 5.

                long lifetime = this.DefaultAllocateLifetime;
                if (attrLifetime != null && !this.ForceDefaultAllocateLifetime)
                {
                    // The client's lifetime is clamped to the min/max range. Example with the
                    // defaults: a request for 30 s gives 600, and one for 7200 gives 3600.
                    lifetime = MathAssistant.Min(this.MaxAllocateLifetime, MathAssistant.Max(this.MinAllocateLifetime, attrLifetime.Lifetime));
                }

                // https://tools.ietf.org/html/rfc5766#section-6.2
                // 6.  The server checks if the request contains a RESERVATION-TOKEN
                //     attribute.  If yes, and the request also contains an EVEN-PORT
                //     attribute, then the server rejects the request with a 400 (Bad
                //     Request) error.  Otherwise, it checks to see if the token is
                //     valid (Section 12).  If the RESERVATION-TOKEN attribute contains
                //     a token that is not valid, then the server rejects the request
                //     with a 508 (Insufficient Capacity) error.  Otherwise, the server
                //     computes a 16-bit hash over the 2-byte CRC-16 and TURN server's
                //     secret key.  If this hash value is different from the 16-bit
                //     RESERVATION-TOKEN attribute value, then the server silently
                //     discards the Allocate request.  Finally, the server must check if
                //     the request belongs to an existing allocation and reservation for
                //     the username and 5-tuple and, if not, silently discard the Allocate
                //     request.  If all the checks pass, the server frees the server
                //     reflexive transport address reservation associated with the token,
                //     if any, and continues.

                DatagramSocket udpReservationSocket = null;
                // The token is looked up as the Base64 of its bytes, the same key used when the
                // reservation was stored. Removing it hands the pre-bound socket to this
                // allocation, so the expiry timer later finds nothing to close. An unknown token
                // is not rejected: it falls through to a fresh port.
                if (attrReservationToken != null)
                {
                    var key = Base64.EncodeBuffer(attrReservationToken.Token);
                    lock (this.ReservationsLock)
                    {
                        if (this.Reservations.TryGetValue(key, out udpReservationSocket))
                        {
                            this.Reservations.Remove(key);
                        }
                    }
                }

                // https://tools.ietf.org/html/rfc5766#section-6.2
                // 5.  The server checks more about its ability to do the allocation:
                //     (a)  the server checks whether it has enough bandwidth available to
                //          support an allocation of this bandwidth at the requested peak
                //          bandwidth;
                //     (b)  the server checks whether it has enough relayed transport
                //          addresses available of the requested address family;
                //     (c)  the server checks if the "allocate reservation flag", as
                //          specified in Section 6.1, is set, and, if so, whether it has
                //          enough available capacity to set aside a relayed transport
                //          address as a reservation for the next allocate request; and
                //     (d)  the server checks that the 5-tuple is currently not being used
                //          by an existing allocation.
                //
                //     If all of the checks pass, then the server creates the allocation.
                //     Otherwise, it MUST return an Allocate error response with a 508
                //     (Insufficient Capacity) and end the processing of the Allocate
                //     transaction.

                DataBuffer udpReservation = null;

                // answer them first come, first served - the first that requests it will be given it.
                if (udpReservationSocket == null)
                {
                    // The even-port rules are applied only when no reserved socket was taken.
                    udpReservationSocket = this.AllocateUdpSocket(localAddress, attrEvenPort, remoteAddress, out udpReservation);
                }
                   
                // 508 is returned after every port attempt has failed.
                if (udpReservationSocket == null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, new InsufficientCapacityError());
                }

                // Both branches build the same UdpAllocation. The relayed side is always UDP,
                // whatever the client's transport.
                if (protocolType == ProtocolType.Tcp)
                {
                    allocation = new UdpAllocation(
                        udpServerSocket,
                        tcpServerSocket, 
                        request.TransactionId, 
                        udpReservation, 
                        udpReservationSocket, 
                        remoteAddress, 
                        attrUsername.Value,
                        attrRealm.Value,
                        lifetime, 
                        this.OnUdpDataReceived, 
                        this.OnAllocationExpired);
                }
                else
                {
                    allocation = new UdpAllocation(
                        udpServerSocket,
                        tcpServerSocket, 
                        request.TransactionId, 
                        udpReservation, 
                        udpReservationSocket, 
                        remoteAddress,
                        attrUsername.Value, 
                        attrRealm.Value,
                        lifetime, 
                        this.OnUdpDataReceived, 
                        this.OnAllocationExpired);
                }

                // The allocation is registered under both keys: client address for requests, and
                // local port for peer-to-allocation bypass lookups. RemoveAllocation must remove
                // from both.
                this.AllocationsByClientAddress[remoteAddress.ToString()] = allocation;
                this.AllocationsByLocalPort[allocation.LocalPort] = allocation;

                ((UdpAllocation)allocation).StartReceiving();

                return this.CreateAllocateResponse(request, allocation, remoteAddress);
            }
        }

        private AllocateResponse CreateAllocateResponse(AllocateRequest request, Allocation allocation, TransportAddress remoteAddress)
        {
            AllocateResponse response = new AllocateResponse(request.TransactionId, includeMessageIntegrity: true);
            // The relayed address advertises the first public IP when one is configured, otherwise
            // the bound local IP.
            string relayIP = Utility.FirstOrDefault(allocation.PublicIPAddresses) ?? allocation.LocalIPAddress; // relay is strictly IP in RFC
            int relayPort = allocation.LocalPort;
            response.SetXorRelayedAddress(new XorRelayedAddressAttribute(relayIP, relayPort, request.TransactionId));
            response.SetLifetime(new LifetimeAttribute(allocation.LastLifetime));
            // https://tools.ietf.org/html/rfc5766#section-6.2
            // The server MAY, but does not have to, include
            // the RESERVATION-TOKEN attribute in the response if it allocates an
            // additional relayed transport address for the purpose of a
            // reservation.
            if (allocation.Reservation != null)
            {
                response.SetReservationToken(new ReservationTokenAttribute(allocation.Reservation));
            }
            response.SetXorMappedAddress(new XorMappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, request.TransactionId));
            response.SetMappedAddress(new MappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port));
            return response;
        }
        
        private DatagramSocket AllocateUdpSocket(ServerAddress localAddress, EvenPortAttribute evenPort, TransportAddress remoteAddress, out DataBuffer reservation)
        {
            // https://tools.ietf.org/html/rfc5766#section-6.2
            // For these additional ports, the server does not need to do any
            // checks on the appropriateness of the port with respect to
            // succeeding checks.  For example, it does not need to check if
            // there is a permission installed or the lifetime of the
            // allocation.  It just needs to check that the port is available
            // and reserve it for the initial Allocate request with a
            // RESERVATION-TOKEN attribute that contains the same token as in
            // the success response.  The server reserves the port for a
            // short amount of time, e.g., 30 seconds.

            // This could be a while, for example in "if even" lane... 
            // so this equals the max number of ports possible if totally overloaded.
            for (int i = 0; i < 100; i++) // 100 is for hitting the TURN server multiple times per second...
            {
                DatagramSocket socket = null;
                if (this.TryAllocateUdpSocket(localAddress, evenPort, remoteAddress, out socket, out reservation))
                {
                    return socket;
                }
            }

            reservation = null;
            return null;
        }

        private bool TryAllocateUdpSocket(ServerAddress localAddress, EvenPortAttribute evenPort, TransportAddress remoteAddress, out DatagramSocket socket, out DataBuffer reservation)
        {
            int port = 0;
            // The lock is static, but NextUdpPort is per instance. Port picking is serialized
            // across all TurnServer instances in the process, while each keeps its own cursor.
            lock (NextUdpPortLock) 
            {
                // 0 means not started yet. The cursor begins at AllocationPortMin.
                if (this.NextUdpPort == 0)
                {
                    this.NextUdpPort = this.AllocationPortMin;
                }

                if (evenPort != null)
                {
                    // Attempt to allocate a data socket with an even port and one subsequent port.
                    if (this.NextUdpPort % 2 != 0)
                    {
                        this.NextUdpPort++;
                    }
                }

                // The cursor wraps back to the minimum. Example: with min 49152 and max 49153, the
                // ports go 49152, 49153, 49152 ...
                if (this.NextUdpPort > this.AllocationPortMax) 
                { 
                    this.NextUdpPort = this.AllocationPortMin; 
                }
                    
                port = this.NextUdpPort;
                this.NextUdpPort++;
            }
            
            CreateUdpSocket(new ServerAddress(localAddress.IPAddress, port, localAddress.PublicIPAddresses), out socket);
            if (socket == null)
            {
                reservation = null;
                return false;
            }

            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format("UDP socket allocated on port {0} for {1}.",
                    port.ToString(), remoteAddress.ToString()));
            }

            // A reservation is made only when the client set the R bit of EVEN-PORT. Otherwise one
            // socket is enough.
            if (evenPort == null || !evenPort.ReserveNextHigher)
            {
                reservation = null;
                return true;
            }

            // The reserved port is port + 1, taken outside the cursor. It can be above
            // AllocationPortMax, and it can be handed out again by the cursor later; a bind
            // failure then sends the loop on to another port.
            int nextHighPort = port + 1;
            return this.TryAllocateUdpSocketReservation(localAddress, remoteAddress, nextHighPort, socket, out reservation);            
        }

        private bool TryAllocateUdpSocketReservation(ServerAddress localAddress, TransportAddress remoteAddress, int port, DatagramSocket socket, out DataBuffer reservation)
        {
            DatagramSocket reservationSocket = null;

            CreateUdpSocket(new ServerAddress(localAddress.IPAddress, port, localAddress.PublicIPAddresses), out reservationSocket);
            if (reservationSocket == null)
            {
                // If the paired port cannot be bound, the main socket is closed too. The caller
                // then tries a fresh pair rather than returning half a reservation.
                try { socket.Close(); } catch
                {
                    // nothing left to do.
                }
                
                reservation = null;    
                return false;
            }

            // An 8-byte random token. Its Base64 form is the dictionary key that a later
            // allocate's RESERVATION-TOKEN must reproduce.
            reservation = DataBuffer.Allocate(8);
            TurnServer.LockedRandomizer.NextBytes(reservation.Data);
            string key = Base64.EncodeBuffer(reservation);

            if (Log.IsDebugEnabled)
            {
                Log.Debug(string.Format("UDP socket reservation {0} created on port {1} for {2}.",
                    key, port.ToString(), remoteAddress.ToString()));
            }
                
            lock (this.ReservationsLock)
            {
                this.Reservations[key] = reservationSocket;
            }

            TimeoutTimer timer = new TimeoutTimer((state) =>
            {
                this.ExpireReservedUdpSocket(state);
            },
            key);

            // A reservation unclaimed after 30 seconds is closed by ExpireReservedUdpSocket.
            // Claiming it first removes the key, so the timer then does nothing.
            timer.Start(30 * 1000);

            return true;
        }

        private void ExpireReservedUdpSocket(object state)
        {
            string key = (string)state;

            // https://tools.ietf.org/html/rfc5766#section-6.2
            // 1.  The size of the reservation on the next port is half of the
            //     reservation size on the current port.  Thus, the ports reserved as a
            //     result of two consecutive Allocate requests that both ask for an even-
            //     port reservation will look like RPRP, where P = a port just for that
            //     particular client and R= a port available for a later Allocate
            //     request from any client.
            // 2.  The server checks for available ports starting with the port equal
            //     to the relayed transport address (if any) from the first Allocate
            //     request, going down to the minimum allowed port, and reserving the
            //     first available port.

            DatagramSocket socket = null;
            lock (this.ReservationsLock)
            {
                // Claiming a reservation and expiring it both take ReservationsLock, so exactly
                // one of them gets the socket.
                if (this.Reservations.TryGetValue(key, out socket))
                {
                    this.Reservations.Remove(key);
                }
            }

            if (socket != null)
            {
                try { socket.Close(); } catch
                {
                    // nothing left to do.
                }
                finally
                {
                    if (Log.IsWarnEnabled)
                    {
                        Log.Warn(string.Format("UDP socket reservation {0} has expired and been removed.", key));
                    }
                }
            }
        }

        private void CreateUdpSocket(ServerAddress address, out DatagramSocket socket)
        {
            bool useIPv6 = LocalNetwork.GetAddressType(address.IPAddress) == AddressType.IPv6;

            socket = null;
            // A configured socket factory wins. The built-in UdpSocket is used only when there is
            // no factory or it returns null.
            if (this.CreateDatagramSocket != null)
            {
                socket = this.CreateDatagramSocket(new DatagramSocketCreateArgs(useIPv6));
            }            
            if (socket == null)
            {
                socket = new UdpSocket(useIPv6);
            }

			socket.PublicIPAddresses = address.PublicIPAddresses;
            bool addressInUse = false;
            // On a failed bind the socket is closed and null is returned. The caller treats null
            // as "try another port", so an in-use port just costs one try.
            if (!socket.Bind(address.IPAddress, address.Port, out addressInUse))
            {
                try { socket.Close(); }
                catch
                {
                    // nothing left to do.
                }
                socket = null;

                if (addressInUse)
                {
                    Log.Warn("Could not bind UDP allocation socket. Socket address is in use.");   
                }
                else
                {
                    Log.Warn("Could not bind UDP allocation socket.");
                }
            }
        }

        private void OnUdpDataReceived(UdpAllocation allocation, TransportAddress remoteAddress, DataBuffer buffer)
        {
            this.OnPacketDataReceived(allocation, remoteAddress, buffer);
        }

        private void OnPacketDataReceived(UdpAllocation allocation, TransportAddress remoteAddress, DataBuffer buffer)
        {   
            // are we sending UDP lower layer or TCP?
            var udpServerSocket = allocation.UdpServerSocket;
            var tcpServerSocket = allocation.TcpServerSocket;

            // see if it's channel data
            int channelNumber = allocation.HasChannelBindingAddress(remoteAddress);
            // Channel number 0 means no binding for this peer. Bound peers are sent to the client
            // as ChannelData, and all others as a Data indication, which is sent only if the
            // peer's IP has a permission.
            if (channelNumber != 0)
            {
                // https://tools.ietf.org/html/rfc5766#section-11.5
                // The ChannelData message is used to carry application data between the client and the server. It has the following format:
                // 0                   1                   2                   3
                // 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
                // +-------------------------------+-------------------------------+
                // |         Channel Number        |            Length             |
                // +-------------------------------+-------------------------------+
                // |                                                               |
                // /                       Application Data                        /
                // /                                                               /
                // |                                                               |
                // |                               +-------------------------------+
                // |                               |
                // +-------------------------------+

                // allocate send buffer
                // https://tools.ietf.org/html/rfc5766#section-11.5
                // In TCP and TLS-over-TCP, the ChannelData message MUST be padded to
                // a 4-byte boundary (while this padding MUST be added when ChannelData
                // messages are being sent over TCP or TLS-over-TCP, it MUST NOT be
                // added when ChannelData messages are being sent over UDP).
                int sendLength = 4 + buffer.Length;
                // Padding goes on only when the client connection is TCP/TLS. The length field
                // written below stays the unpadded data length.
                if (tcpServerSocket != null)
                {
                    int padding = sendLength % 4;
                    if (padding > 0) 
                    { 
                        sendLength += (4 - padding); 
                    }
                }
                DataBuffer sendBuffer = _DataBufferPool.Take(sendLength);

                // MUST be the channel number...
                sendBuffer.Write16(channelNumber, 0);

                // MUST be the length of the application data field (excluding any padding that might be present when ChannelData is sent over TCP or TLS-over-TCP).
                sendBuffer.Write16(buffer.Length, 2);
                
                // stamp the data into the buffer...
                sendBuffer.Write(buffer, 4);

                // A client connection has either a UDP or a TCP server socket. UDP needs an
                // explicit destination, and a stream already has one.
                if (udpServerSocket != null)
                {
                    udpServerSocket.Send(sendBuffer, allocation.ClientAddress.IPAddress, allocation.ClientAddress.Port);
                }
                else if (tcpServerSocket != null)
                {
                    tcpServerSocket.SendAsync(sendBuffer, StreamSendTimeout);
                }

                // The pooled buffer is freed right after SendAsync returns.
                sendBuffer.Free();
            }
            // otherwise, send via client-relay...
            else
            {
                // make sure permission is set
                if (allocation.HasPermission(remoteAddress.IPAddress))
                {
                    // build buffer and send...
                    DataIndication indication = new DataIndication();
                    indication.SetXorPeerAddress(new XorPeerAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, indication.TransactionId));
                    indication.SetData(new DataAttribute(buffer));
                    int length = indication.GetLength();
                    DataBuffer sendBuffer = _DataBufferPool.Take(length);
                    indication.WriteTo(sendBuffer, 0);

                    if (udpServerSocket != null)
                    {
                        udpServerSocket.Send(sendBuffer, allocation.ClientAddress.IPAddress, allocation.ClientAddress.Port);
                    }
                    else if (tcpServerSocket != null)
                    {
                        tcpServerSocket.SendAsync(sendBuffer, StreamSendTimeout);
                    }

                    sendBuffer.Free();
                }
            }                        
        }

        private void OnAllocationExpired(TransportAddress remoteAddress)
        {
            lock (this.AllocationsLock)
            {
                Allocation allocation = null;
                // Lookup is by the string form of the client address, the same key used at
                // creation.
                if (this.AllocationsByClientAddress.TryGetValue(remoteAddress.ToString(), out allocation))
                {
                    this.RemoveAllocation(allocation);

                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("Socket allocation for {0} has expired and been removed.",
                            remoteAddress.ToString()));
                    }
                }
            }
        }
        
        internal Message ProcessRefreshRequest(RefreshRequest request, TransportAddress remoteAddress, out byte[] longTermKeyBytes)
        {
            Stun.Error error = null;
            longTermKeyBytes = null;

            // Check nonce.
            {
                error = this.CheckNonce(request, remoteAddress, TurnAuthOperation.Refresh);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            // Perform authentication.
            {
                error = this.Authenticate(request, remoteAddress, TurnAuthOperation.Refresh, out longTermKeyBytes);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            LifetimeAttribute attrLifetime = request.GetLifetime();

            // https://tools.ietf.org/html/rfc5766#section-7.3
            // If the
            // server receives a REFRESH request with a LIFETIME attribute that has
            // the value of zero, then the server treats the refresh as a valid
            // request, and instead of modifying the allocation lifetime, the server
            // deletes the allocation.

            bool deleteAllocation = attrLifetime != null && attrLifetime.Lifetime == 0;
            
            Allocation allocation = null;
            lock (this.AllocationsLock)
            {
                if (!this.TryGetAllocationByClientAddress(remoteAddress, out allocation))
                {
                    string message = string.Format("Could not process refresh request for {0} - allocation does not exist (mismatch).",
                        remoteAddress.ToString());
                    error = new AllocationMismatchError(message);
                    // A delete for an allocation that is already gone is common when a client
                    // retries, so it is not logged. It still gets 437.
                    if (!deleteAllocation && Log.IsDebugEnabled)
                    {
                        Log.Debug(message);
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
                
                // we always authorize, even on deleting, to make sure only the allocation owner can do this.
                if (!this.Authorize(allocation, request))
                {
                    string message = string.Format("Could not process refresh request for {0} - authorization failed.",
                        remoteAddress.ToString());
                    error = new WrongCredentialsError(message);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(message);
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }

                // Check if we should simply remove the allocation.
                if (deleteAllocation)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("Deallocating socket for {0} by request.", remoteAddress.ToString()));
                    }
                    this.RemoveAllocation(allocation);
                }
            }

            // The refresh runs outside the lock on the allocation object. It may have been removed
            // meanwhile by expiry; the refresh then affects only a detached object.
            if (!deleteAllocation)
            {
                long lifetime = this.DefaultRefreshLifetime;
                if (attrLifetime != null && !this.ForceDefaultRefreshLifetime)
                {
                    // Clamped like allocate. Example: a request for 100 s gives 600 with the
                    // defaults.
                    lifetime = MathAssistant.Min(this.MaxRefreshLifetime, MathAssistant.Max(this.MinRefreshLifetime, attrLifetime.Lifetime));
                }

                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Extending allocation expiration for {0} by {1} seconds.",
                        remoteAddress.ToString(), lifetime.ToString()));
                }
                allocation.Refresh(lifetime);
            }

            RefreshResponse response = new RefreshResponse(request.TransactionId, includeMessageIntegrity: true);
            if (!deleteAllocation)
            {
                response.SetLifetime(new LifetimeAttribute(allocation.LastLifetime));
            }
            else
            {
                // A deletion is confirmed with a lifetime of 0, as the client expects.
                response.SetLifetime(new LifetimeAttribute(0));
            }


            return response;
        }

        internal Message ProcessCreatePermissionRequest(CreatePermissionRequest request, TransportAddress remoteAddress, out byte[] longTermKeyBytes)
        {
            Stun.Error error = null;
            longTermKeyBytes = null;

            // Check nonce.
            {
                error = this.CheckNonce(request, remoteAddress, TurnAuthOperation.CreatePermission);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            // Perform authentication.
            {
                error = this.Authenticate(request, remoteAddress, TurnAuthOperation.CreatePermission, out longTermKeyBytes);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            List<XorPeerAddressAttribute> attrsXorPeerAddress = new List<XorPeerAddressAttribute>();
            foreach (Stun.Attribute attr in request.Attributes)
            {
                // Only attributes whose exact type is XorPeerAddressAttribute count, so one
                // request can install several permissions. These peers are not checked against
                // ForbiddenPeerCidrs here.
                if (attr.GetType() == typeof(XorPeerAddressAttribute))
                {
                    attrsXorPeerAddress.Add((XorPeerAddressAttribute)attr);
                }
            }
            
            if (attrsXorPeerAddress.Count == 0)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not process create-permission request for {0} - no peer addresses.",
                        remoteAddress.ToString()));
                }
                return this.CreateExceptionResponse(request, remoteAddress, new BadRequestError());
            }

            Allocation allocation = null;
            lock (this.AllocationsLock)
            {
                if (!this.TryGetAllocationByClientAddress(remoteAddress, out allocation))
                {
                    string message = string.Format("Could not process create-permission request for {0} - allocation does not exist (mismatch).",
                        remoteAddress.ToString());
                    error = new AllocationMismatchError(message);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(message);
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }

                if (!this.Authorize(allocation, request))
                {
                    string message = string.Format("Could not process create-permission request for {0} - authorization failed.",
                        remoteAddress.ToString());
                    error = new WrongCredentialsError(message);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(message);
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }

                foreach (XorPeerAddressAttribute attrXorPeerAddress in attrsXorPeerAddress)
                {
                    // https://tools.ietf.org/html/rfc5766#section-8 
                    // If the server receives a CreatePermission
                    // request, it MUST check if there is an existing permission for the
                    // IP address specified in the XOR-PEER-ADDRESS attribute.  If there
                    // exists an active permission for that IP address, the lifetime of
                    // that permission MUST be set to 5 minutes (300 seconds).  If there
                    // is no permission, the server MUST create a new permission with a
                    // lifetime of 5 minutes.

                    if (allocation.AddPermission(attrXorPeerAddress.IPAddress))
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(string.Format("Adding {0}:{1} allocation permission for {2}.",
                                attrXorPeerAddress.IPAddress, attrXorPeerAddress.Port.ToString(), remoteAddress.ToString()));
                        }
                    }
                    else
                    {
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(string.Format("Extending {0}:{1} allocation permission for {2}.",
                                attrXorPeerAddress.IPAddress, attrXorPeerAddress.Port.ToString(), remoteAddress.ToString()));
                        }
                    }
                }
            }

            return new CreatePermissionResponse(request.TransactionId, includeMessageIntegrity: true);
        }

        internal Message ProcessChannelBindRequest(ChannelBindRequest request, TransportAddress remoteAddress, out byte[] longTermKeyBytes)
        {
            Stun.Error error = null;
            longTermKeyBytes = null;

            // Check nonce.
            {
                error = this.CheckNonce(request, remoteAddress, TurnAuthOperation.ChannelBind);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            // Perform authentication.
            {
                error = this.Authenticate(request, remoteAddress, TurnAuthOperation.ChannelBind, out longTermKeyBytes);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            // Ensure attributes are included.
            XorPeerAddressAttribute attrXorPeerAddress = request.GetXorPeerAddress();
            if (attrXorPeerAddress == null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not process channel-bind request for {0} - no peer addresses.",
                        remoteAddress.ToString()));
                }
                return this.CreateExceptionResponse(request, remoteAddress, new BadRequestError());
            }

            // https://tools.ietf.org/html/rfc5766#section-11.3
            // 3. The server checks whether the IP address and port in the
            // XOR-PEER-ADDRESS attribute is allowed by the security policy.  If not,
            // the server rejects the request with a 403 (Forbidden) error.

            IPNetwork network = null;
            // The forbidden-network check comes before the allocation lookup, so forbidden peers
            // get 403 even without an allocation.
            if (this.IsForbiddenPeerAddress(attrXorPeerAddress.IPAddress, out network))
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not process channel-bind request for {0} - peer address {1} belongs to forbidden network {2}.",
                        remoteAddress.ToString(), attrXorPeerAddress.IPAddress, network.ToString()));
                }
                return this.CreateExceptionResponse(request, remoteAddress, new ForbiddenError());
            }

            // Get and validate the channel number...
            ChannelNumberAttribute attrChannelNumber = request.GetChannelNumber();
            if (attrChannelNumber == null)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not process channel-bind request for {0} - no channel number.",
                        remoteAddress.ToString()));
                }
                return this.CreateExceptionResponse(request, remoteAddress, new BadRequestError());
            }

            // https://tools.ietf.org/html/rfc5766#section-11.3
            // If the channel number is not within the range 0x4000 through
            // 0x7FFE, the server replies with a 400 (Bad Request) error.
            if (attrChannelNumber.ChannelNumber < 0x4000 || attrChannelNumber.ChannelNumber > 0x7FFE)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(string.Format("Could not process channel-bind request for {0} - invalid channel number.",
                        remoteAddress.ToString()));
                }
                return this.CreateExceptionResponse(request, remoteAddress, new BadRequestError());
            }

            Allocation allocation = null;
            lock (this.AllocationsLock)
            {
                if (!this.TryGetAllocationByClientAddress(remoteAddress, out allocation))
                {
                    string message = string.Format("Could not process channel-bind request for {0} - allocation does not exist (mismatch).",
                        remoteAddress.ToString());
                    error = new AllocationMismatchError(message);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(message);
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }

                if (!this.Authorize(allocation, request))
                {
                    string message = string.Format("Could not process channel-bind request for {0} - authorization failed.",
                        remoteAddress.ToString());
                    error = new WrongCredentialsError(message);
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(message);
                    }
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }

                // Conflicts, such as a number bound to another peer or a peer bound to another
                // number, are decided by AddChannelBinding and returned as its error.
                error = allocation.AddChannelBinding(new TransportAddress(attrXorPeerAddress.IPAddress, attrXorPeerAddress.Port), attrChannelNumber.ChannelNumber, remoteAddress);
                if (error != null)
                {
                    return this.CreateExceptionResponse(request, remoteAddress, error);
                }
            }

            return new ChannelBindResponse(request.TransactionId, includeMessageIntegrity: true);
        }

        /// <summary>
        /// Disable bypass. Used for testing.
        /// </summary>
        public bool DisableBypass { get; set; }

        internal Allocation ProcessSendIndication(SendIndication indication, TransportAddress remoteAddress)
        {
            Allocation allocation = null;

            // Ensure attributes are included.
            XorPeerAddressAttribute attrXorPeerAddress = indication.GetXorPeerAddress();
            DataAttribute attrData = indication.GetData();

            // A send indication missing the peer or data attribute is dropped silently, with no
            // response, as with all indications.
            if (attrXorPeerAddress != null && attrData != null)
            {
                // https://tools.ietf.org/html/rfc5766#section-10.3
                // When the server receives the Send indication, it processes as
                // follows:
               
                // https://tools.ietf.org/html/rfc5766#section-10.3
                // If the IP address and port in the XOR-PEER-ADDRESS do not match
                // an existing permission, the message is discarded.

                IPNetwork network = null;
                if (this.IsForbiddenPeerAddress(attrXorPeerAddress.IPAddress, out network))
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(String.Format("Could not process send indication for {0} - peer address {1} belongs to forbidden network {2}.",
                            remoteAddress.ToString(), attrXorPeerAddress.IPAddress, network.ToString()));
                    }
                    return null;
                }

                lock (this.AllocationsLock)
                {
                    if (!this.TryGetAllocationByClientAddress(remoteAddress, out allocation))
                    {
                        allocation = null;
                    }
                }

				// Permissions are checked by IP only. The port in XOR-PEER-ADDRESS can be
				// anything.
				if (allocation != null)
				{
					if (allocation.HasPermission(attrXorPeerAddress.IPAddress))
					{
						this.SendDataToPeer(attrData.Data, new TransportAddress(attrXorPeerAddress.IPAddress, attrXorPeerAddress.Port), allocation, remoteAddress, false);
					}
					else
					{
						if (Log.IsDebugEnabled)
						{
							Log.Debug(String.Format("Could not send data for {0} - no permission for peer address {1}.", remoteAddress.ToString(), attrXorPeerAddress.IPAddress));
						}
					}
				}
				else
				{
					if (Log.IsDebugEnabled)
					{
						Log.Debug(String.Format("Could not send data for {0} - no allocation.", remoteAddress.ToString()));
					}				
				}
            }
         
            return allocation;
        }

        /// <summary>
        /// The buffer holds only the application data, without the 4-byte header and padding.
        /// </summary>
        private void ProcessChannelData(DataBuffer buffer, int channelNumber, TransportAddress remoteAddress)
        {
            // https://tools.ietf.org/html/rfc5766#section-11.6
            // The receiver of a ChannelData message adds the following to the
            // ChannelData message received from a client:
            //  -  IP source address and port of the packet carrying the ChannelData
            //     message

            Allocation allocation = null;
            lock (this.AllocationsLock)
            {
                if (!this.TryGetAllocationByClientAddress(remoteAddress, out allocation))
                {
                    allocation = null;
                }
            }

            if (allocation != null)
            {
                // https://tools.ietf.org/html/rfc5766#section-11.6
                // When the server receives a ChannelData message on a TURN allocation
                // comprised of the IP source address and port as described above:
                //  -  if the IP address is not in the security policy's list, or if
                //     there is no permission installed that contains the peer's IP
                //     address, or if the server is not expecting one or more ChannelData
                //     messages on this allocation due to a corresponding ChannelBind
                //     transaction in Section 11.4, then then the packet MUST be silently
                //     discarded.

                TransportAddress peerAddress = allocation.HasChannelBindingNumber(channelNumber);
                if (peerAddress != null)
                {
                    // https://tools.ietf.org/html/rfc5766#section-11.6
                    // Otherwise, the server MUST send an application data message
                    // as listed in the channel binding.

                    this.SendDataToPeer(buffer, peerAddress, allocation, remoteAddress, true);
                }
                else
                {
                    if (Log.IsWarnEnabled)
                    {
                        Log.Warn(String.Format("Could not channel-send {0} data for {1} - no channel binding.", channelNumber.ToString(), remoteAddress.ToString()));
                    }
                }
            }
            else
            {
                if (Log.IsWarnEnabled)
                {
                    Log.Warn(String.Format("Could not channel-send data for {0} - no allocation.", remoteAddress.ToString()));
                }
            }
        }

        private void SendDataToPeer(DataBuffer buffer, TransportAddress peerAddress, Allocation allocation, TransportAddress remoteAddress, bool channel)
        {
            Exception sendException = null;

            // Forward directly to a local peer allocation if there is one...
            Allocation peerAllocation = null;
            lock (this.AllocationsLock)
            {
                // A peer address that is another allocation on this server (matching port and one
                // of its IPs) is delivered in memory instead of going out and back through the
                // network.
                if (!this.TryGetAllocationByServerAddress(peerAddress, out peerAllocation))
                {
                    peerAllocation = null;
                }
            }            
            if (!this.DisableBypass && peerAllocation != null)
            {
                // The bypassed packet appears to come from the sender's relayed address, public IP
                // first. The receiving allocation's permission and channel checks then treat it
                // like real network traffic.
                TransportAddress sendAddress = new TransportAddress(
                    Utility.FirstOrDefault(allocation.PublicIPAddresses) ?? allocation.LocalIPAddress, 
                    allocation.LocalPort); // set the address as the peer's allocation so they lock onto this as a permission
                // Only the allocation lookup holds the lock. Delivery runs outside it.
                this.OnPacketDataReceived((UdpAllocation)peerAllocation, sendAddress, buffer);
            }
            // do the normal relaying through network hardware...
            else
            {
                if (!((UdpAllocation)allocation).SendData(buffer, peerAddress, out sendException))
                {
                    if (Log.IsWarnEnabled)
                    {
                        if (channel)
                        {
                            Log.Warn(String.Format("Could not channel-send {0} data for {1}).", peerAddress.ToString(), remoteAddress.ToString()), sendException);
                        }
                        else
                        {
                            Log.Warn(String.Format("Could not send {0} data for {1}.", peerAddress.ToString(), remoteAddress.ToString()), sendException);
                        }
                    }
                }
            }
        }

        private bool TryGetAllocationByClientAddress(TransportAddress clientAddress, out Allocation allocation)
        {
            lock (this.AllocationsLock)
            {
                Allocation tempAllocation = null;
                if (this.AllocationsByClientAddress.TryGetValue(clientAddress.ToString(), out tempAllocation))
                {
                    // Expired allocations are removed lazily on lookup as well as by their timer,
                    // so callers never get an expired one.
                    if (tempAllocation.IsExpired)
                    {
                        this.RemoveAllocation(tempAllocation);
                        if (Log.IsWarnEnabled)
                        {
                            Log.Warn(String.Format("Socket allocation for {0} has expired and been removed.",
                                tempAllocation.ClientAddress.ToString()));
                        }
                        allocation = null;
                        return false;
                    }
                    else
                    {
                        allocation = tempAllocation;
                        return true;
                    }
                }
             }
            allocation = null;
            return false;
        }

        private bool TryGetAllocationByServerAddress(TransportAddress serverAddress, out Allocation allocation)
        {
            lock (this.AllocationsLock)
            {
                Allocation tempAllocation = null;
                // Keyed by port only. The IP must also match one of the allocation's public IPs,
                // or its local IP when none are configured.
                if (this.AllocationsByLocalPort.TryGetValue(serverAddress.Port, out tempAllocation))
                {
                    if (tempAllocation.IsExpired)
                    {
                        this.RemoveAllocation(tempAllocation);
                        if (Log.IsWarnEnabled)
                        {
                            Log.Warn(String.Format("Socket allocation for {0} has expired and been removed.",
                                tempAllocation.ClientAddress.ToString()));
                        }
                        allocation = null;
                        return false;
                    }
                    else
                    {
                        string[] addresses = tempAllocation.PublicIPAddresses;
                        if (addresses == null || addresses.Length == 0)
                        {
                            addresses = new string[] { tempAllocation.LocalIPAddress };
                        }

                        foreach (string address in addresses)
                        {
                            if (serverAddress.IPAddress == address)
                            {
                                allocation = tempAllocation;
                                return true;
                            }
                        }
                    }
                }
            }
            allocation = null;
            return false;
        }

        private void RemoveAllocation(Allocation allocation)
        {
            // Callers may already hold AllocationsLock. Re-entering it is fine because C# monitors
            // are re-entrant.
            lock (this.AllocationsLock)
            {
                this.AllocationsByClientAddress.Remove(allocation.ClientAddress.ToString());
                this.AllocationsByLocalPort.Remove(allocation.LocalPort);

                try { allocation.Close(); } catch
                {
                    // nothing left to do.
                }
            }
        }

        private void RemoveAllocations()
        {
            lock (this.AllocationsLock)
            {
                // Keys are copied first because RemoveAllocation changes the dictionary while we
                // walk it.
                List<string> remoteAddresses = new List<string>();
                foreach (string remoteAddress in this.AllocationsByClientAddress.Keys)
                {
                    remoteAddresses.Add(remoteAddress);
                }

                foreach (string remoteAddress in remoteAddresses)
                {
                    Allocation allocation = this.AllocationsByClientAddress[remoteAddress];
                    this.RemoveAllocation(allocation);
                } 
            }
        }

        private void RemoveReservations()
        {
            lock (this.ReservationsLock)
            {
                List<string> keys = new List<string>();
                foreach (var key in this.Reservations.Keys)
                {
                    keys.Add(key);
                }

                foreach (var key in keys)
                {
                    try { this.Reservations[key].Close(); }
                    catch
                    {
                    }
                }

                this.Reservations.Clear();
            }
        }

        internal bool IsForbiddenPeerAddress(string ipAddress, out IPNetwork forbiddenNetwork)
        {
            // The first matching network wins, and that network is reported for logging. An empty
            // list forbids nothing.
            foreach (IPNetwork network in this._ForbiddenPeerNetworks)
            {
                if (network.Matches(ipAddress))
                {
                    forbiddenNetwork = network;
                    return true;
                }
            }

            forbiddenNetwork = null;
            return false;
        }
    }
}
