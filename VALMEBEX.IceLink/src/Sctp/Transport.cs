/*
 * Runs one SCTP association over the DTLS transport of a bundle: it does the INIT, INIT ACK,
 * COOKIE ECHO and COOKIE ACK handshake, splits outgoing messages into DATA chunks and rebuilds
 * incoming chunks into messages raised through OnMessage. Outgoing chunks wait in the send data
 * queue and the control chunk queue; the scheduler runs ProcessOutgoingQueueLoop, which calls
 * BuildSctpPacket repeatedly and sends each packet through Dispatch. Incoming bytes are verified
 * and parsed in DoProcessIncomingSctpPacket, which updates the receive queue, the freshest SACK
 * and SACK timing for the next outgoing pass. All shared state is guarded by the caller's lock
 * object.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sctp {
    /// <summary>
    /// Each instance owns one TransmissionControlBlock for its whole life and uses its Port as both
    /// source and destination port in every outgoing common header.
    /// </summary>
    internal class Transport {

        /// <summary>
        /// Used by the shorter constructor; the value ends up in Port, which BuildSctpPacket writes
        /// into the header of every packet it builds.
        /// </summary>
        internal const int DefaultPort = 5000;
        /// <summary>
        /// Association state: verification tags, TSN counters, stream collections, SACK timing and
        /// partial reliability flags. The constructor creates it and it is never replaced; the
        /// cookie paths copy negotiated values into it through ImportTcbParameters, and State is
        /// derived from its State field.
        /// </summary>
        TransmissionControlBlock _TCB;
        /// <summary>
        /// Lock supplied by the caller and also handed to SendDataQueue and ReceiveDataQueue, so
        /// this class and both queues use one monitor. Monitor locks are reentrant, which lets
        /// Stop, CloseOnFailure and the receive path call helpers that lock it again.
        /// </summary>
        object _StateLock;
        /// <summary>
        /// Runs the outgoing queue item, the delayed FORWARD TSN items and the INIT or COOKIE ECHO
        /// resend items; Trigger is called after each enqueue to have the outgoing queue processed
        /// promptly.
        /// </summary>
        Scheduler _Scheduler;
        /// <summary>
        /// Its DtlsTransport carries every outgoing packet in Dispatch. Stop and CloseOnFailure set
        /// it to null, and SwitchToAlternativeInternalTransport replaces it with the alternative.
        /// </summary>
        BundleTransport _InnerTransport;
        /// <summary>
        /// Start subscribes to receive on both transports, so packets arriving on either are
        /// processed, but Dispatch only sends on whichever one is currently InnerTransport.
        /// </summary>
        BundleTransport _InnerTransportAlternative;
        /// <summary>
        /// Tracks bytes in flight and the congestion window. ProcessOutgoingQueueLoop feeds it each
        /// processed SACK, and BuildSctpPacket asks CanSendData before sending new or
        /// fast-retransmitted chunks.
        /// </summary>
        CongestionControlManager _CongestionControlManager;
        /// <summary>
        /// Started when DATA goes out; its expiry sets _DataRetransmission, and its StartTime
        /// separates chunks due for retransmission (last sent at or before it) from chunks sent
        /// later.
        /// </summary>
        RetransmissionTimer _RetransmissionTimer;
        ReceiveMessageTracker _ReceiveMessageTracker; // used to keep track of message association with DATA chunks and deliver on request when the message is complete
        ScheduledItem _OutgoingQueueScheduledItem; // used to trigger processing outgoing queue processing
        SendDataQueue _SendDataQueue; // holds outgoing data chunks
        /// <summary>
        /// Peer's message size limit; while it is Unset (-1) SendData accepts payloads of any size.
        /// </summary>
        long _MaxMessageSize = Unset;
        /// <summary>
        /// BuildSctpPacket takes at most one control chunk from this queue per packet.
        /// </summary>
        SendControlChunkQueue _SendControlChunkQueue = new SendControlChunkQueue();
        /// <summary>
        /// ERROR chunk listing INIT ACK parameters this side did not recognize. BuildSctpPacket
        /// bundles it after the COOKIE ECHO when both fit in 1050 bytes; otherwise it stays set
        /// until the COOKIE ACK handler queues it alone after establishment.
        /// </summary>
        ErrorChunk _ErrorToCombineWithCookieEcho;

        // DATA in flight variables
        DataChunk _NextDataChunkToBeExaminedForSending;
        /// <summary>
        /// Copied from the retransmission timer's expiry at the start of each outgoing pass. The
        /// DATA cursor declared above is reset to the first unacknowledged chunk each pass and
        /// advanced by BuildSctpPacket across calls, so each packet continues where the previous
        /// one stopped.
        /// </summary>
        bool _DataRetransmission;
        /// <summary>
        /// Set while congestion control is in fast recovery; it lets a fast-retransmit chunk go out
        /// even when CanSendData is false. BuildSctpPacket clears it at its end, so only the first
        /// packet of a pass gets that allowance.
        /// </summary>
        bool _SendFastRecoveryChunk;

        /// <summary>
        /// Counts packets dispatched since the last 1 ms sleep; it persists across passes, so the
        /// sleep cadence spans several calls.
        /// </summary>
        int _NumberOfPacketsSentSinceLastProcessorYield = 0;

        ReceiveDataQueue _ReceiveDataQueue; // holds received data chunks
        ScheduledItem _InitiationControlChunkScheduledItem; // used to retransmit control chunks

        /// <summary>
        /// Maximum size of message that peer is willing to receive.
        /// </summary>
        public long MaxMessageSize {
            get { return _MaxMessageSize; }
            set { _MaxMessageSize = value; }
        }

        /// <summary>
        /// Used to send data to peer
        /// </summary>
        /// <param name="message"></param>
        public Error SendData(Message message) {

            // These checks run before the lock is taken: a null message, a null payload and a
            // zero-length payload all return SctpNoPayloadData.
            if (message == null || message.Payload == null || message.Payload.Length == 0) {
                return new Error(ErrorCode.SctpNoPayloadData, new Exception("SCTP payload cannot be null or empty."));
            }
            // Oversize payloads are also reported as SctpNoPayloadData. Example: with
            // MaxMessageSize 65536 a 70000-byte payload is refused, while with the limit Unset any
            // size passes.
            if (message.Payload.Length > MaxMessageSize && MaxMessageSize != Unset) {
                return new Error(ErrorCode.SctpNoPayloadData, new Exception(string.Format("Message size transmitted over Data Stream is greater than the peer is willing to receive. Message size: {0} bytes. Maximum message size peer is willing to receive: {1} bytes.", message.Payload.Length.ToString(), MaxMessageSize.ToString())));
            }
            
            // Stream id, ordering flag and payload protocol id are read once here and shared by
            // every fragment of the message.
            byte[] buffer = message.Payload.ToArray();
            bool unordered = message.Unordered;
            int streamIdentifier = message.StreamId;
            long payloadProtocolIdentifier = message.PayloadType;

            lock (_StateLock) {
                // Valid ids run from 0 to OutboundStreams.Count - 1. RespondWithCOOKIE_ECHO can
                // shrink the collection to the peer's inbound stream count, so an id valid at
                // construction may be rejected here.
                if (streamIdentifier > (_TCB.OutboundStreams.Count - 1)) {
                    return new Error(ErrorCode.SctpUnsupportedStream, new Exception(string.Format("SCTP: Communication on an unsupported SCTP stream {0}.", streamIdentifier.ToString())));
                }
                // Data is only queued once Established; in CookieWait or CookieEchoed the call
                // fails and nothing is queued.
                if (_InnerState != TcbState.Established) {
                    return new Error(ErrorCode.SctpInvalidState, new Exception(string.Format("SCTP: Communication is only allowed in the Established state. Sctp transport is in {0} state.", State.ToString())));
                }

                ByteCollection fragment = new ByteCollection(buffer);

                bool beginning = true;
                bool ending = false;
                int fragmentNumber = 0;
                // Fragments are at most 950 bytes. For a 2000-byte payload the sizes are 950 at
                // offset 0, 950 at offset 950 and 100 at offset 1900. A payload of 950 bytes or
                // less yields a single chunk that is both beginning and ending.
                int maximumFragmentSize = Math.Min(fragment.Count, 950);
                while (!ending) {
                    // The last fragment is detected when the current fragment size equals the
                    // bytes still remaining, as with 100 remaining bytes in the 2000-byte example.
                    if (maximumFragmentSize == (fragment.Count - fragmentNumber)) {
                        ending = true;
                    }

                    if (_log.IsVerboseEnabled) {
                        _log.Debug(string.Format("Adding a new DATA chunk with TSN {0} to the outgoing queue at {1}.", _TCB.NextTsnToSend.ToString(), Scheduler.GetCurrentTime().ToString()));
                    }

                    Stream stream = _TCB.OutboundStreams.GetStream(streamIdentifier);
                    // Every fragment gets its own TSN but all share the stream's current SSN;
                    // beginning is true only for the first fragment and ending only for the last.
                    DataChunk dchunk = new DataChunk(unordered, beginning, ending, _TCB.NextTsnToSend, streamIdentifier, stream.NextSsn, payloadProtocolIdentifier, fragment.GetRange(fragmentNumber, maximumFragmentSize), ending);
                    // Each fragment carries the message. ProcessOutgoingQueueLoop raises success
                    // from acknowledged chunks, and StopAllDataChunkTransmission raises failure
                    // from the ending chunk only.
                    dchunk.Message = message;
                    dchunk.Acked = false;
                    beginning = false;
                    _SendDataQueue.Add(dchunk);
                    fragmentNumber += maximumFragmentSize;
                    maximumFragmentSize = Math.Min(fragment.Count - fragmentNumber, 950);
                    // The TSN advances once per fragment through IncrementTSN, which handles
                    // wraparound of the sequence space.
                    _TCB.NextTsnToSend = DataChunk.IncrementTSN(_TCB.NextTsnToSend);
                }
                // The SSN advances once per ordered message, after all its fragments are queued.
                // Unordered messages leave it unchanged, so the next ordered message on the stream
                // reuses the same value.
                if (!unordered) {
                    Stream stream = _TCB.OutboundStreams.GetStream(streamIdentifier);
                    stream.NextSsn = DataChunk.IncrementSSN(stream.NextSsn);
                }
                // Returning null means the chunks were queued, not delivered; delivery is reported
                // later through the message's success or failure callbacks.
                _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                return null;
            }
        }

        /// <summary>
        /// Determines whether this endpoint should indicate to other endpoint that the Forward Cumulative TSN Extension Chunk should not in fact be used. Partial reliability support of this endpoint
        /// should be enabled prior to SCTP association opening.
        /// </summary>
        public bool LocalSupportsPartialReliabilityExtension {
            // A missing support object reads as false. Both accessors throw only when _TCB is
            // null.
            get {
                TransmissionControlBlock tCB = _TCB;
                if (tCB != null) {
                    var prSupport = tCB.PartialReliabilitySupport;
                    return prSupport != null && prSupport.PartialReliabilitySupportedByThisEndpoint;
                }
                throw new Exception("SCTP: TCB is not set, cannot get support for partial reliability extension.");
            }
            // Creates the support object if it is missing, otherwise updates only this endpoint's
            // flag. Initiate and RespondWithINIT_ACK read it, so the value matters only when it is
            // set before the handshake.
            set {
                TransmissionControlBlock tCB = _TCB;
                if (tCB != null) {
                    var prSupport = tCB.PartialReliabilitySupport;
                    if (prSupport == null) {
                        prSupport = new PartialReliabilitySupportParameters(value);
                        tCB.PartialReliabilitySupport = prSupport;
                    }
                    else {
                        prSupport.PartialReliabilitySupportedByThisEndpoint = value;
                    }
                    return;
                }
                throw new Exception("SCTP: TCB is not set, cannot set support for partial reliability extension.");
            }
        }


        /// <summary>
        /// Describes the error encountered by SCTP transport, if any
        /// </summary>
        public Error Error { get; private set; }

        /// <summary>
        /// SCTP endpoint ID.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Constant to represent "unset" variables.
        /// </summary>
        public static int Unset {
            // Returned as the int -1 and compared against the long MaxMessageSize in SendData.
            get { return -1; }
        }

        /// <summary>
        /// SCTP port, 5000 by default.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Underlying transport of the bundle over which SCTP service runs
        /// </summary>
        internal BundleTransport InnerTransport {
            get { return _InnerTransport; }
            set {
                if (_InnerTransport != value) {
                    _InnerTransport = value;
                }
            }
        }

        /// <summary>
        /// Determines whether the transport is new, closing, closed or failed.
        /// </summary>
        public bool IsClosed {
            get {
                // New counts as closed, so a transport that was never started reports IsClosed
                // true; Failing and Connecting do not.
                if (State == TransportState.Closed || State == TransportState.Closing || State == TransportState.Failed || State == TransportState.New) {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True if the transport is "Closing", "Connected", or "Connecting".
        /// </summary>
        private bool _Active {
            get {
                // Start uses it to avoid initiating twice, and the outgoing loop's error handler
                // uses it to decide whether to log.
                if (State == TransportState.Closing || State == TransportState.Connected || State == TransportState.Connecting) {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// TCB State changes (CookieWait. ..Established...). Locked variable that triggers updating of TransportState (Connected, Closed, etc.)
        /// </summary>
        private TcbState _InnerState {
            get {
                // Reads and writes go through the shared lock. With no TCB the state reads as
                // ClosedNeverOpened and writes are ignored.
                lock (_StateLock) {
                    if (_TCB != null) {
                        return _TCB.State;
                    }
                    return TcbState.ClosedNeverOpened;
                }
            }
            set {
                lock (_StateLock) {
                    // OnStateChange fires only on an actual change and is raised while the lock is
                    // held, so its handlers run under _StateLock. Assigning _TCB.State directly,
                    // as RespondWithCOOKIE_ECHO does, skips both the log line and the event.
                    if (_TCB != null && value != _TCB.State) {
                        _TCB.State = value;
                        if (_log.IsVerboseEnabled) {
                            _log.Verbose(string.Format("SCTP: Moving into the {0} state at {1}.", value.ToString(), Scheduler.GetCurrentTime().ToString()));
                        }
                        else {
                            _log.Debug(string.Format("SCTP: Moving into the {0} state.", value.ToString()));
                        }
                        var ev = OnStateChange;
                        if (ev != null) {
                            ev(this);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Readonly, TCB is in established, closing, or cookie echoed states.
        /// </summary>
        private bool _CanSendDataChunksInState {
            get {
                // Lets BuildSctpPacket send DATA and lets the receive path accept DATA in Closing
                // and CookieEchoed as well as Established; SendData itself still only queues in
                // Established.
                return (_InnerState == TcbState.Established || _InnerState == TcbState.Closing || _InnerState == TcbState.CookieEchoed);
            }
        }

        /// <summary>
        /// State of SCTP Transport. States are New, Connecting, etc.
        /// </summary>
        public TransportState State {
            get {
                // CookieWait and CookieEchoed both map to Connecting. ClosedNeverOpened and a
                // missing TCB map to New. Any TCB value not listed here throws.
                lock (_StateLock) {
                    if (_TCB != null) {
                        if (_TCB.State == TcbState.ClosedNeverOpened) {
                            return TransportState.New;
                        }
                        else if (_TCB.State == TcbState.Failed) {
                            return TransportState.Failed;
                        }
                        else if (_TCB.State == TcbState.Closed) {
                            return TransportState.Closed;
                        }
                        else if (_TCB.State == TcbState.Closing) {
                            return TransportState.Closing;
                        }
                        else if (_TCB.State == TcbState.Failing) {
                            return TransportState.Failing;
                        }
                        else if (_TCB.State == TcbState.CookieEchoed) {
                            return TransportState.Connecting;
                        }
                        else if (_TCB.State == TcbState.CookieWait) {
                            return TransportState.Connecting;
                        }
                        else if (_TCB.State == TcbState.Established) {
                            return TransportState.Connected;
                        }
                        throw new Exception(string.Format("SCTP: unknown TCB state {0}.", _TCB.State.ToString()));
                    }
                    return TransportState.New;
                }
            }
        }

        /// <summary>
        /// Starts the transport.
        /// </summary>
        public void Start() {
            // Runs only when the transport is not Closing, Connected or Connecting, so calling
            // Start again on a live association does nothing.
            lock (_StateLock) {
                if (!_Active) {
                    // Puts ProcessOutgoingQueueLoop on the scheduler before Initiate queues INIT
                    // and triggers the item.
                    _Scheduler.Add(_OutgoingQueueScheduledItem);
                    var iceOnlyTransport = _InnerTransport.DtlsTransport;
                    var alternativeIceOnlyTransport = _InnerTransportAlternative != null ? _InnerTransportAlternative.DtlsTransport : null;
                    if (iceOnlyTransport != null) {
                        // Removing the handler before adding it keeps a single registration when
                        // Start runs again after a stop or failure, so no packet is processed
                        // twice.
                        iceOnlyTransport.OnReceive -= ProcessIncomingSctpPacket;
                        iceOnlyTransport.OnReceive += ProcessIncomingSctpPacket;
                    }
                    if (alternativeIceOnlyTransport != null) {
                        alternativeIceOnlyTransport.OnReceive -= ProcessIncomingSctpPacket;
                        alternativeIceOnlyTransport.OnReceive += ProcessIncomingSctpPacket;
                    }
                    // Initiate only sends INIT from Closed, Failed or ClosedNeverOpened; from
                    // Failing it does nothing.
                    Initiate();
                }
            }
        }

        #region Events and Stop methods

        /// <summary>
        /// Callback on state change.
        /// </summary>
        public event Action1<Transport> OnStateChange;

        /// <summary>
        /// Fails pending messages and stops all data chunk transmission.
        /// </summary>
        private void StopAllDataChunkTransmission() {
            lock (_StateLock) {
                // Walks every queued TSN, acknowledged or not. Only the ending chunk of each
                // message raises failure, so a message split into several chunks fails once. The
                // text states whether that chunk had been acknowledged.
                foreach (var tsn in _SendDataQueue.Tsns) {
                    var chunk = _SendDataQueue.GetChunk(tsn);
                    if (chunk.Ending) {
                        var message = chunk.Message;
                        if (message != null) {
                            message.RaiseFailure(new Exception(string.Format("SCTP: message delivery not acknowledged before shutdown. Chunk TSN {0}, chunk status: {1}acknowledged.", chunk.Tsn.ToString(), chunk.Acked ? "" : "not ")));
                        }
                    }
                }
                // Emptying the queue and removing the outgoing item stops further DATA sending.
                // The TCB reset runs after this block, but both callers, Stop and CloseOnFailure,
                // already hold the same lock.
                _SendDataQueue.RemoveAll();
                // remove key scheduled items
                if (_Scheduler != null) {
                    _Scheduler.Remove(_OutgoingQueueScheduledItem);
                }
            }
            _TCB.ResetAssociationState(); // once SCTP transport is stopped and the state is reset
        }

        /// <summary>
        /// Stops all control chunk transmission
        /// </summary>
        private void StopAllControlChunkTransmission() {
            // Drops pending control chunks and cancels the INIT or COOKIE ECHO resend item, so
            // that item cannot send again after shutdown.
            _SendControlChunkQueue.RemoveAll();
            // remove key scheduled items
            if (_Scheduler != null) {
                _Scheduler.Remove(_InitiationControlChunkScheduledItem);
            }
        }

        /// <summary>
        /// Shuts down local transport after a failure
        /// </summary>
        /// <param name="ex"></param>
        private void CloseOnFailure(Exception ex) {
            // Records the cause in Error and passes through Failing to Failed, each step raising
            // OnStateChange. Nulling the primary transport stops Dispatch. The receive handlers
            // stay attached, but ProcessIncomingSctpPacket ignores packets once the state is
            // Failed.
            lock (_StateLock) {
                _log.Debug("SCTP: Failure occurred. Proceeding to Close the SCTP Association.");
                Error = new Error(ErrorCode.SctpInternalError, ex);
                _InnerState = TcbState.Failing;
                StopAllDataChunkTransmission();
                StopAllControlChunkTransmission();
                _InnerState = TcbState.Failed;
                _log.Debug("SCTP: Association shut down.");
                _InnerTransport = null;
            }
        }

        /// <summary>
        /// Stops transmission of all chunks and shuts down the transport.
        /// </summary>
        public void Stop() {
            lock (_StateLock) {
                // Repeat calls are ignored once Closing or Closed. A Failed transport still runs
                // the full sequence and ends in Closed.
                if (State != TransportState.Closed && State != TransportState.Closing) {
                    _log.Debug("SCTP: Association shutdown");
                    _InnerState = TcbState.Closing;
                    StopAllDataChunkTransmission();
                    StopAllControlChunkTransmission();
                    // Handlers are removed from both DTLS transports, so no further packets reach
                    // ProcessIncomingSctpPacket.
                    var iceOnlyTransport = _InnerTransport != null ? _InnerTransport.DtlsTransport : null;
                    var alternativeIceOnlyTransport = _InnerTransportAlternative != null ? _InnerTransportAlternative.DtlsTransport : null;
                    if (iceOnlyTransport != null) {
                        iceOnlyTransport.OnReceive -= ProcessIncomingSctpPacket;
                    }
                    if (alternativeIceOnlyTransport != null) {
                        alternativeIceOnlyTransport.OnReceive -= ProcessIncomingSctpPacket;
                    }
                    _InnerState = TcbState.Closed;
                    _InnerTransport = null;
                    _InnerTransportAlternative = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Dispatches a packet
        /// </summary>
        /// <param name="buffer">Buffer</param>
        private void Dispatch(DataBuffer buffer) {
            // Sends only on the current primary transport. The packet is skipped without a log
            // when its DTLS transport is closed, and send exceptions are swallowed, so neither the
            // outgoing loop nor ResendPacket ever sees a send failure.
            var innerTransport = InnerTransport;
            if (innerTransport != null) {
                var iceOnlyTransport = innerTransport.DtlsTransport;
                if (iceOnlyTransport != null && !iceOnlyTransport.IsClosed) { //preemptive
                    try {
                        iceOnlyTransport.Send(buffer);
                    }
                    catch (Exception) { // do not except out, exception handling happens on close in UDP stack
                    }
                }
                else if (iceOnlyTransport == null) {
                    Log.Debug("Cannot send SCTP message: DTLS transport is not set.");
                }
            }
        }

        /// <summary>
        /// Switches to alternative Bundle Transport. If alternative Bundle Transport is not set, no inner transport remains active.
        /// </summary>
        internal void SwitchToAlternativeInternalTransport() {
            // Without an alternative this sets InnerTransport to null and Dispatch stops sending.
            // Receiving continues on both transports subscribed in Start.
            InnerTransport = _InnerTransportAlternative;
        }

        /// <summary>
        /// Gets the retransmission timer extension, in milliseconds.
        /// </summary>
        private int GetT3TimerExtension(){
            // The constructor uses this as an upper bound for its t3 value. With the default of
            // 500 the bound of 3000 has no effect.
            return 3000;
        }

        /// <summary>
        /// Event handler that is responsible for processing of the outgoing queue
        /// </summary>
        /// <param name="item"></param>
        private void ProcessOutgoingQueueLoop(ScheduledItem item) {
            // The item is removed first so the scheduler does not rerun it on its own. The end of
            // this method adds it back with a computed delay, but only when data is queued or a
            // SACK is pending.
            _Scheduler.Remove(item);
            // Packets and acknowledged chunks are collected under the lock and used after it is
            // released, so sending and RaiseSuccess run without holding _StateLock.
            List<Packet> reliablePacketsToBeTransmitted = new List<Packet>();
            DataChunk[] acknowledgedDataChunks = null;
            try {
                lock (_StateLock) {
                    long currentTime = Scheduler.GetCurrentTime();
                    // Process incoming SACK regardless if there is a need to send any packets
                    if (_TCB.FreshestReceivedSack != null) {
                        long tsnThatMarkedStartOfFastRecovery = _SendDataQueue.AllAckedUpTo;
                        acknowledgedDataChunks = _SendDataQueue.ProcessSackChunk(_TCB.FreshestReceivedSack);
                        if (tsnThatMarkedStartOfFastRecovery != -1 && DataChunk.CompareTsns(tsnThatMarkedStartOfFastRecovery, _SendDataQueue.AllAckedUpTo) == 2) {
                            _RetransmissionTimer.StartTimer();
                        }
                        if (_SendDataQueue.FastRecoveryExitTsn != -1) {
                            _CongestionControlManager.EnterFastRecovery(_SendDataQueue.FastRecoveryExitTsn);
                        }
                        _CongestionControlManager.UpdateCongestionControlParameters(_TCB.FreshestReceivedSack, _SendDataQueue.LastAckedBytes);
                    }
                    // With nothing unsent and nothing in flight, the timer is stopped and
                    // congestion control is told that all data is acknowledged.
                    if (!_SendDataQueue.NonsentDataAvailable && _CongestionControlManager.BytesInFlight == 0) {
                        _RetransmissionTimer.StopTimer();
                        _CongestionControlManager.AllDataAcknowledged();
                    }

                    // retransmission support  
                    _DataRetransmission = _RetransmissionTimer.IsTimerExpired();

                    // condition in which SCTP is allowed to send data chunks
                    bool dataTransmissionCondition =
                        (_SendDataQueue.NonsentDataAvailable && _CongestionControlManager.CanSendData()) ||
                        (_SendDataQueue.Count > 0 && _CongestionControlManager.BytesInFlight != 0 &&
                         (_DataRetransmission || _CongestionControlManager.IsInFastRecoveryMode()));

                    // dataTransmissionCondition is true when unsent data exists and the window
                    // admits it, or when data is in flight and either the timer expired or fast
                    // recovery is on. Fast recovery also sets _SendFastRecoveryChunk for the first
                    // packet built below.
                    if (_CongestionControlManager.IsInFastRecoveryMode()) {
                        _SendFastRecoveryChunk = true; // set flag to send an extra DATA chunk
                    }

                    // partial reliability extension support
                    if (dataTransmissionCondition) {
                        // A pending FORWARD TSN is queued at once only when no duplicate requests
                        // were counted. Otherwise, and whenever no data is about to be sent, it is
                        // deferred 500 ms through PutForwardTsnOntoControlChunkQueue, which resets
                        // the duplicate count.
                        if (_TCB.MostRecentOutgoingForwardTsnChunk != null) {
                            if (_TCB.NumberOfDuplicateForwardTsnRequests == 0) {
                                _SendControlChunkQueue.Enqueue(_TCB.MostRecentOutgoingForwardTsnChunk);
                            }
                            else {
                                // delay FWD-TSN for 500 ms
                                ScheduledItem scheduledItem = new ScheduledItem(PutForwardTsnOntoControlChunkQueue, 500, ScheduledItem.Unset, ScheduledItem.Unset, ScheduledItem.Unset);
                                _TCB.SendForwardTsnScheduledItem = scheduledItem;
                                _Scheduler.Add(scheduledItem);
                            }
                        }
                    }
                    else {
                        if (_TCB.MostRecentOutgoingForwardTsnChunk != null) {
                            // delay FWD-TSN for 500 ms
                            ScheduledItem scheduledItem = new ScheduledItem(PutForwardTsnOntoControlChunkQueue, 500, ScheduledItem.Unset, ScheduledItem.Unset, ScheduledItem.Unset);
                            _TCB.SendForwardTsnScheduledItem = scheduledItem;
                            _Scheduler.Add(scheduledItem);
                        }
                    }

                    // Example: with a congestion window of 10000 bytes, more than 9000 bytes in
                    // flight makes every DATA chunk sent in this pass ask the peer for an
                    // immediate SACK.
                    bool requestSACKImmediately = _CongestionControlManager.BytesInFlight > _TCB.CongestionWindow * 0.9f;

                    // Packets are built when a control chunk waits, when data may be sent, or when
                    // a delayed SACK is due: its send time is set and reached, and SackCounter is
                    // above 0.
                    bool keepTransmittingPackets = ((_SendControlChunkQueue.Count > 0) | dataTransmissionCondition ||
                                                    (_TCB.EarliestAllowedSackSendTime != ScheduledItem.Unset &&
                                                     _TCB.EarliestAllowedSackSendTime <= currentTime &&
                                                     _TCB.SackCounter > 0));

                    // find the first data chunk to examine for sending
                    if (_SendDataQueue.Count > 0) {
                        // The DATA cursor restarts at the first unacknowledged chunk every pass,
                        // so chunks due for retransmission are reached before never-sent ones.
                        _NextDataChunkToBeExaminedForSending = _SendDataQueue.GetFirstUnAcked();
                    }

                    Packet packet = null;
                    // BuildSctpPacket reports whether another packet should follow and returns a
                    // null packet when nothing was added; only non-null packets are kept.
                    while (keepTransmittingPackets) {
                        keepTransmittingPackets = BuildSctpPacket(out packet, requestSACKImmediately);
                        if (packet != null) {
                            reliablePacketsToBeTransmitted.Add(packet);
                        }
                    }
                    if (dataTransmissionCondition) {
                        // The timer is started only when idle or already expired, so continued
                        // sending does not push an active deadline back.
                        if (!_RetransmissionTimer.IsTimerActive() || _RetransmissionTimer.IsTimerExpired()) {
                            _RetransmissionTimer.StartTimer();
                        }
                    }
                }
                // send packets 
                foreach (var sctpPacket in reliablePacketsToBeTransmitted) {
                    // Packets 1 to 25 raise the counter to 25; the 26th finds 25, sleeps 1 ms and
                    // resets it. A sleep therefore comes before every 26th packet, counted across
                    // passes.
                    if (_NumberOfPacketsSentSinceLastProcessorYield >= 25) {
                        ManagedThread.Sleep(1);
                        _NumberOfPacketsSentSinceLastProcessorYield = 0;
                    }
                    else {
                        _NumberOfPacketsSentSinceLastProcessorYield += 1;
                    }
                    // Each packet is serialized and sent through Dispatch, which swallows send
                    // errors.
                    Dispatch(DataBuffer.Wrap(sctpPacket.GetBytes()));
                }

                // callbacks are raised outside of the lock
                if (acknowledgedDataChunks != null) {
                    // Every fragment of a message carries the same Message, so how often
                    // RaiseSuccess runs for a message depends on which of its chunks
                    // ProcessSackChunk returns.
                    foreach (var chunk in acknowledgedDataChunks) {
                        var msg = chunk.Message;
                        if (msg != null) {
                            msg.RaiseSuccess();
                        }
                    }
                }

                reliablePacketsToBeTransmitted.Clear();

                lock (_StateLock) {
                    long postTime = Scheduler.GetCurrentTime();
                    // With queued data, the next run is set for when the timer expires (never
                    // below 0), or after 100 if the timer is idle; a pending SACK countdown can
                    // shorten that. Example: timer in 300 and SACK due in 120 gives 120; no data
                    // and SACK due in 80 gives 80.
                    int earliestNextResend = ScheduledItem.Unset;
                    if (_SendDataQueue.Count > 0) {
                        if (_RetransmissionTimer.IsTimerActive()) {
                            earliestNextResend = (int)Math.Max(_RetransmissionTimer.ExpiryTime - postTime, 0);
                        }
                        else {
                            earliestNextResend = 100;
                        }
                    }
                    if (_TCB.SackCounter > 0 && _TCB.EarliestAllowedSackSendTime != ScheduledItem.Unset) {
                        var sackCountdown = (int)Math.Max(_TCB.EarliestAllowedSackSendTime - postTime, 0);
                        if (earliestNextResend > ScheduledItem.Unset) {
                            earliestNextResend = Math.Min(earliestNextResend, sackCountdown);
                        }
                        else {
                            earliestNextResend = sackCountdown;
                        }
                    }
                    // If neither data nor a SACK is pending, the item is left off the scheduler
                    // until a later Trigger.
                    if (earliestNextResend > ScheduledItem.Unset) {
                        _OutgoingQueueScheduledItem.Delay = earliestNextResend;
                        _Scheduler.Add(_OutgoingQueueScheduledItem);
                    }
                }

            }
            catch (Exception ex) {
                // Errors are logged only while Closing, Connected or Connecting, or never opened;
                // errors in Closed, Failing or Failed are swallowed without a log.
                if (_Active || _InnerState == TcbState.ClosedNeverOpened) {
                    _log.Error("SCTP Transport: Could not process outgoing queue.", ex);
                }
            }
        }

        /// <summary>
        /// Scheduled item that puts the most recent Forward Cumulative TSN chunk onto the control chunk queue after a delay.
        /// </summary>
        /// <param name="item"></param>
        private void PutForwardTsnOntoControlChunkQueue(ScheduledItem item) {
            // Clears the pending-item reference and the duplicate count before queuing the chunk,
            // so a later pass may send a newer FORWARD TSN at once. Nothing is queued if the TCB
            // no longer holds a chunk.
            lock (_StateLock) {
                _TCB.SendForwardTsnScheduledItem = null;
                _TCB.NumberOfDuplicateForwardTsnRequests = 0;
                ForwardTsnChunk chunk = _TCB.MostRecentOutgoingForwardTsnChunk;
                if (chunk != null) {
                    _SendControlChunkQueue.Enqueue(chunk);
                    _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                }
            }
        }

        /// <summary>
        /// Builds an SCTP packet. Needs to find the balance between Fast Recovery, Fast Retransmission, and Regular transmission.
        /// </summary>
        /// <param name="packet">SCTP packet to attach (bundle in) chunks.</param>
        /// <param name="requestSACKImmediately">Sender's desire for notification from the receiver</param>
        /// <returns><c>true</c>, if more packets should be built, <c>false</c> otherwise.</returns>
        private bool BuildSctpPacket(out Packet packet, bool requestSACKImmediately) {
            // Fills a single packet in a fixed order: at most one control chunk, then a due SACK,
            // then DATA chunks, keeping the total under 1050 bytes. The return value tells the
            // caller's loop whether another packet is needed.
            ScheduledItem resendScheduledItem = null;
            // The header tag defaults to the peer's tag from the TCB; an INIT ACK overrides it
            // below.
            long finalPeerVerificationTag = _TCB.PeerVerificationTag;
            if (_log.IsVerboseEnabled) {
                _log.Verbose(string.Format("Building outgoing SCTP packet. Peer verification tag is set to {0}.", finalPeerVerificationTag.ToString()));
            }

            List<Chunk> chunks = new List<Chunk>();
            bool shouldCombineWithMoreData = true;
            bool keepTransmittingPackets = false;
            lock (_StateLock) {
                // mustSendHB holds after a COOKIE ACK was sent, while data is queued, the state is
                // Connected and RemoteLikelyInConnectedState is false. The receive path sets that
                // flag on DATA, SACK or FORWARD TSN. With no control chunk waiting, a new COOKIE
                // ACK is built and sent again.
                bool mustSendHB = (!_TCB.RemoteLikelyInConnectedState && _SendDataQueue.Count > 0 && State == TransportState.Connected && _TCB.CookieAckSent);
                if ((_SendControlChunkQueue.Count > 0) | mustSendHB) {
                    ControlChunk cchunk = _SendControlChunkQueue.Dequeue();
                    if (cchunk == null && mustSendHB) {
                        if (!_TCB.RemoteLikelyInConnectedState && _SendDataQueue.Count > 0 && State == TransportState.Connected) {
                            cchunk = new CookieAckChunk();
                        }
                    }
                    else if (cchunk.Type == ChunkType.InitiationAck) {
                        // Answering INIT leaves the local TCB unchanged, so the peer's tag exists
                        // only in the cookie being returned, and the header takes it from there.
                        finalPeerVerificationTag = ((InitAckChunk)cchunk).StateCookieChunk.StateCookie.PeerVerificationTag;
                        if (_log.IsVerboseEnabled) {
                            _log.Verbose(string.Format("Updating peer verification tag to {0}.", finalPeerVerificationTag.ToString()));
                        }
                    }
                    else if (cchunk.Type == ChunkType.CookieAck) {
                        // Marks that a COOKIE ACK went out, which enables the mustSendHB resend
                        // path.
                        _TCB.CookieAckSent = true;
                    }
                    if (_log.IsVerboseEnabled) {
                        _log.Verbose(string.Format("Outgoing SCTP packet will contain control chunk of type {0}.", cchunk.Type.ToString()));
                    }
                    // A control chunk that cannot be bundled keeps any SACK or DATA out of this
                    // packet; those steps then ask for another packet.
                    shouldCombineWithMoreData = shouldCombineWithMoreData & cchunk.CanBundleWithDataAndSackChunks;
                    chunks.Add(cchunk);
                    // The INIT or COOKIE ECHO resend item is captured here and scheduled once the
                    // packet bytes are known.
                    if (resendScheduledItem == null) {
                        resendScheduledItem = cchunk.ResendScheduledItem;
                    }
                    if (cchunk.Type == ChunkType.CookieEcho && _ErrorToCombineWithCookieEcho != null) {
                        // Example: a 300-byte COOKIE ECHO and a 200-byte ERROR total 500, within
                        // 1050, so the ERROR is bundled and cleared. If they do not fit, the ERROR
                        // waits for the COOKIE ACK handler.
                        if (cchunk.GetBytes().Length + _ErrorToCombineWithCookieEcho.GetBytes().Length <= 1050) {
                            chunks.Add(_ErrorToCombineWithCookieEcho);
                            _ErrorToCombineWithCookieEcho = null;

                        }
                    }
                    if (_SendControlChunkQueue.Count > 0) { //if there is anything else to send, keep transmitting
                        keepTransmittingPackets = true;
                    }
                }
                int currentPacketSize = 0;
                // A delayed SACK goes out when its send time is set and reached and SackCounter
                // shows at least one DATA packet still unacknowledged.
                if (_TCB.EarliestAllowedSackSendTime != ScheduledItem.Unset && _TCB.EarliestAllowedSackSendTime <= Scheduler.GetCurrentTime() &&
                    _TCB.SackCounter > 0) {
                    if (shouldCombineWithMoreData) {
                        foreach (Chunk chunk in chunks) {
                            currentPacketSize += chunk.GetBytes().Length;
                        }
                        // The SACK reflects the receive queue's current state; the nested lock
                        // works because the outer lock is already held by this thread.
                        SackChunk SackChunk = null;
                        lock(_StateLock) {
                            SackChunk = _ReceiveDataQueue.SackChunk;
                        }
                        // Adding the SACK resets SackCounter and clears the due time, so no
                        // further SACK goes out until the receive path schedules another. If it
                        // does not fit, another packet is requested.
                        if (currentPacketSize + SackChunk.GetBytes(1050).Length < 1050) {
                            _TCB.SackCounter = 0;
                            if (_log.IsVerboseEnabled) {
                                _log.Verbose(string.Format("SCTP: Adding {0} to outgoing packet.", SackChunk.ToString()));
                            }
                            chunks.Add(SackChunk);
                            _TCB.EarliestAllowedSackSendTime = ScheduledItem.Unset;
                        }
                        else {
                            keepTransmittingPackets = true;
                        }
                    }
                    else {
                        keepTransmittingPackets = true;
                    }
                }
                // DATA is considered only in Established, Closing or CookieEchoed, and only when
                // the packet may still be bundled.
                if (_SendDataQueue.Count > 0 && _CanSendDataChunksInState) {
                    if (shouldCombineWithMoreData) {
                        // Sizes of the chunks already in the packet are added to currentPacketSize
                        // before any DATA is measured against the 1050 limit.
                        foreach (Chunk chunk in chunks) {
                            currentPacketSize += chunk.GetBytes().Length;
                        }
                        // keepExaminingNextChunks works as a stop flag: the loop runs until it is
                        // set or the cursor runs past the end of the queue.
                        bool keepExaminingNextChunks = false;
                        while (!keepExaminingNextChunks && _NextDataChunkToBeExaminedForSending != null) {
                            // normal retransmission condition; only use if there is a reason to not send a fresh chunk
                            bool dataRetransmission = !_NextDataChunkToBeExaminedForSending.Acked && _DataRetransmission &&
                                                      _NextDataChunkToBeExaminedForSending.TransmissionTime > 0 &&
                                                      _NextDataChunkToBeExaminedForSending.TransmissionTime <=
                                                      _RetransmissionTimer.StartTime;
                            // transmission of a new chunk
                            bool normalDataTransmission = !_NextDataChunkToBeExaminedForSending.Acked &&
                                                          _NextDataChunkToBeExaminedForSending.TransmissionTime <
                                                          0 && _CongestionControlManager.CanSendData();
                            bool fastRetransmission = !_NextDataChunkToBeExaminedForSending.Acked &&
                                                      _NextDataChunkToBeExaminedForSending.FastRetransmit &&
                                                      (_CongestionControlManager.CanSendData() ||
                                                       _SendFastRecoveryChunk);
                            // A chunk qualifies in three ways: it was never sent (TransmissionTime
                            // below 0) and the window allows it; the timer expired and the chunk
                            // was last sent at or before the timer's start; or it is marked for
                            // fast retransmit and the window or the fast-recovery allowance
                            // permits it. Acknowledged chunks never qualify.
                            if (normalDataTransmission || dataRetransmission || fastRetransmission) {
                                int currentPacketSizeWithChunk = currentPacketSize +
                                                                 _NextDataChunkToBeExaminedForSending.GetBytes().Length;

                                // The chunk is added only if the packet stays under 1050 bytes.
                                // Otherwise scanning stops and the cursor stays on this chunk for
                                // the next packet.
                                if (currentPacketSize +
                                    _NextDataChunkToBeExaminedForSending.GetBytes().Length <
                                    1050) {
                                    chunks.Add(_NextDataChunkToBeExaminedForSending);
                                    _SendDataQueue.MarkChunkTransmitted(_NextDataChunkToBeExaminedForSending);
                                    _NextDataChunkToBeExaminedForSending.FastRetransmit = false;
                                    // Only first transmissions add to bytes in flight; the bytes
                                    // of a retransmitted chunk were counted when it was first
                                    // sent.
                                    if (!dataRetransmission && !fastRetransmission) {
                                        _CongestionControlManager.UpdateBytesInFlight(
                                            _NextDataChunkToBeExaminedForSending.GetBytes().Length);
                                    }
                                    // Near the window limit every sent chunk requests an immediate
                                    // SACK. Otherwise the flag is cleared on non-ending chunks,
                                    // while an ending chunk keeps its current value.
                                    if (requestSACKImmediately) {
                                        _NextDataChunkToBeExaminedForSending.SackImmediately = true;
                                    }
                                    else if (!_NextDataChunkToBeExaminedForSending.Ending) {
                                        _NextDataChunkToBeExaminedForSending.SackImmediately = false;
                                    }
                                    currentPacketSize = currentPacketSizeWithChunk;
                                    _NextDataChunkToBeExaminedForSending =
                                        _SendDataQueue.GetNextChunk(_NextDataChunkToBeExaminedForSending.Tsn);
                                }
                                else {
                                    keepExaminingNextChunks = true;
                                }
                            }
                            else {
                                // For a chunk that does not qualify during retransmission, the
                                // scan skips chunks that were already sent and stops at the first
                                // never-sent one (TransmissionTime -1). Outside retransmission it
                                // skips ahead while the window allows and stops when it does not.
                                if (_DataRetransmission) {
                                    if (_NextDataChunkToBeExaminedForSending.TransmissionTime == -1) {
                                        keepExaminingNextChunks = true;
                                    }
                                    else {
                                        _NextDataChunkToBeExaminedForSending =
                                            _SendDataQueue.GetNextChunk(_NextDataChunkToBeExaminedForSending.Tsn);
                                    }
                                }
                                else if (_CongestionControlManager.CanSendData()) {
                                    _NextDataChunkToBeExaminedForSending =
                                        _SendDataQueue.GetNextChunk(_NextDataChunkToBeExaminedForSending.Tsn);
                                }
                                else {
                                    keepExaminingNextChunks = true;
                                }
                            }
                        }
                        // After the scan, another packet is requested only if the cursor's chunk
                        // could be sent now. This test leaves out the fast-recovery allowance, so
                        // that allowance alone never asks for a second packet.
                        if (_NextDataChunkToBeExaminedForSending != null) {
                            if (!_NextDataChunkToBeExaminedForSending.Acked &&
                                ((_NextDataChunkToBeExaminedForSending.TransmissionTime < 0 &&
                                  _CongestionControlManager.CanSendData())
                                 ||
                                 (_NextDataChunkToBeExaminedForSending.FastRetransmit &&
                                  _CongestionControlManager.CanSendData())
                                 ||
                                 (_DataRetransmission &&
                                  _NextDataChunkToBeExaminedForSending.TransmissionTime > 0 &&
                                  _NextDataChunkToBeExaminedForSending.TransmissionTime <=
                                  _RetransmissionTimer.StartTime))
                            ) {
                                keepTransmittingPackets = true;
                            }
                            else {
                                keepTransmittingPackets = false;
                            }
                        }
                    }
                    else {
                        // DATA could not join a non-bundlable control chunk, so another packet is
                        // requested for it.
                        keepTransmittingPackets = true;
                    }
                }
            }
            // Cleared after every packet, so the fast-recovery allowance applies to at most one
            // packet per outgoing pass.
            _SendFastRecoveryChunk = false;
            CommonHeader sctpHeader = new CommonHeader(Port, Port, finalPeerVerificationTag);
            if (chunks.Count > 0) {
                packet = new Packet(sctpHeader, chunks.ToArray());
                // The packet bytes are stored in the resend arguments and the item is scheduled,
                // so ResendPacket resends exactly these bytes while the state still matches.
                if (resendScheduledItem != null) {
                    ((ResendArgs)resendScheduledItem.State).PacketBytes = DataBuffer.Wrap(packet.GetBytes());
                    _Scheduler.Add(resendScheduledItem);
                    resendScheduledItem = null;
                }
            }
            else {
                // A packet with no chunks is reported as null; the return value alone tells the
                // caller whether to continue.
                packet = null;
            }
            return keepTransmittingPackets;
        }

        #region Message handling (receiving).

        /// <summary>
        /// Message event. Raised when a complete message is received from the peer.
        /// </summary>
        public Action1<Message> OnMessage { get; set; }

        #endregion

        /// <summary>
        /// Checks the verification tag of incoming packets sent over SCTP.
        /// </summary>
        /// <returns><c>true</c>, if SCTP packet should be accepted, <c>false</c> otherwise.</returns>
        /// <param name="packet">Packet.</param>
        private bool CheckVerificationTag(Packet packet) {

            //special handling for INIT packets
            if (packet.Chunks.Length > 0) {
                // A packet starting with INIT must carry verification tag 0.
                if (packet.Chunks[0].Type == ChunkType.Initiation) {
                    return (packet.Header.VerificationTag == 0);
                }
                else if (packet.Chunks[0].Type == ChunkType.Abort) {
                    // ABORT and SHUTDOWN COMPLETE with the reflected flag set must carry the
                    // peer's tag; without the flag they must carry this endpoint's tag.
                    if (((AbortChunk)packet.Chunks[0]).VerificationTagReflected) {
                        return (_TCB.PeerVerificationTag == packet.Header.VerificationTag);
                    }
                    else {
                        return (_TCB.MyVerificationTag == packet.Header.VerificationTag);
                    }
                }
                else if (packet.Chunks[0].Type == ChunkType.ShutdownComplete) {
                    if (((ShutdownCompleteChunk)packet.Chunks[0]).VerificationTagReflected) {
                        return (_TCB.PeerVerificationTag == packet.Header.VerificationTag);
                    }
                    else {
                        return (_TCB.MyVerificationTag == packet.Header.VerificationTag);
                    }
                }
                else if (packet.Chunks[0].Type == ChunkType.CookieEcho) {
                    // COOKIE ECHO passes here; RespondWithCOOKIE_ACK later compares the header tag
                    // with the tag stored in the cookie.
                    return true;
                }
                else if (packet.Chunks[0].Type == ChunkType.ShutdownAck) {
                    // SHUTDOWN ACK is dropped while the handshake is in progress; in other states
                    // it falls through to the normal tag check.
                    if (_InnerState == TcbState.CookieEchoed || _InnerState == TcbState.CookieWait) {
                        return false;
                    }
                }
            }
            // Every other first chunk, and a packet with no chunks, must carry this endpoint's
            // verification tag.
            return (_TCB.MyVerificationTag == packet.Header.VerificationTag);
        }

        /// <summary>
        /// Converts TSN in the array into a consecutive TSN, which takes into account TSN rollover.
        /// </summary>
        /// <returns>The tsn.</returns>
        /// <param name="index">Index.</param>
        /// <param name="rollover">If set to <c>true</c> rollover.</param>
        /// <param name="start">Start.</param>
        private long TranslateIndextoTSN(int index, bool rollover, long start) {
            // Maps an offset from start into the 32-bit TSN space. With rollover, results above
            // uint.MaxValue wrap: start 4294967290 and index 10 give 4294967300, so the result is
            // 10 + 4294967290 - 4294967295 - 1 = 4. Without rollover the sum is returned
            // unwrapped.
            if (!rollover) {
                return start + index;
            }
            else {
                if (start + index <= uint.MaxValue) {
                    return start + index;
                }
                else {
                    return index + start - UInt32.MaxValue - 1;
                }
            }
        }

        /// <summary>
        /// Gets the new data packet count trigger.
        /// </summary>
        /// <returns>The new data packet count trigger.</returns>
        private int GetNewDataPacketCountTrigger() {
            // Number of DATA-carrying packets after which the receive path makes a SACK due at
            // once instead of waiting out the 500 delay.
            return 4;
        }

        /// <summary>
        /// Processes the incoming SCTP packet received from the layer below
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        public void ProcessIncomingSctpPacket(DataBuffer buffer) {
            // Packets are ignored once Closing, Closed, Failing or Failed. This is also what stops
            // processing after CloseOnFailure, which leaves the receive handlers attached.
            if (IsTerminatingOrTerminated()) {
                return;
            }
            DoProcessIncomingSctpPacket(buffer);
        }

        /// <summary>
        /// The actual method that does the packet processing
        /// </summary>
        /// <param name="buffer">Buffer.</param>
        private bool DoProcessIncomingSctpPacket(DataBuffer buffer) {
            // The checks run in order: CRC32c, then parsing, then the verification tag. A failure
            // at any step drops the packet with only a log entry and returns false.
            byte[] packetBytes = buffer.ToArray();
            int packetLength = buffer.Length;
            if (_log.IsVerboseEnabled) {
                _log.Verbose(string.Format("SCTP Manager received an SCTP packet at {0}", Scheduler.GetCurrentTime().ToString()));
            }

            if (!Packet.VerifyCRC32cChecksum(packetBytes, 0, packetLength)) {
                if (_log.IsVerboseEnabled) {
                    _log.Verbose(string.Format("Incoming packet dropped due to invalid CRC32c checksum at {0}", Scheduler.GetCurrentTime().ToString()));
                }
                return false;
            }
            Packet packet;
            try {
                packet = Packet.ParseBytes(packetBytes, 0, packetLength);
            }
            catch (Exception) {
                _log.Error("Failed to parse SCTP packets.");
                return false;
            }


            if (packet == null) {
                _log.Warn("Could not parse SCTP packets.");
                return false;
            }

            //Packet header verification section

            if (!CheckVerificationTag(packet)) {
                if (_log.IsVerboseEnabled) {
                    _log.Verbose(string.Format("SCTP packet contains invalid verification tag. Dropping packet at {0}", Scheduler.GetCurrentTime().ToString()));
                }
                return false;
            }

            //Packet processing section
            bool keepProcessing = true;
            if (packet.Chunks == null) {
                keepProcessing = false;
            }

            // Per-packet tallies: DATA chunks seen, DATA chunks that were new, whether a fresher
            // SACK arrived, and whether any DATA or FORWARD TSN asked for an immediate SACK.
            // Chunks rejected here are collected and reported back in one ERROR chunk.
            int chunkNumber = 0;
            int numberOfDataChunksIn = 0;
            int numberOfNewDataChunks = 0;
            bool shouldSendSack = false;
            bool sackImmediately = false;
            List<Chunk> unrecognizedChunksToReportBackToPeer = new List<Chunk>();
            while (chunkNumber < packet.Chunks.Length && keepProcessing) {
                if (_log.IsVerboseEnabled) {
                    var chunk = packet.Chunks[chunkNumber];
                    if (chunk.Type == ChunkType.Data) {
                        var dataChunk = (DataChunk)chunk;
                        _log.Verbose(string.Format("SCTP packet received by manager contains chunk of type {1} with TSN {2}, SSN {3} on the Sctp Stream {4} at {0}.",
                            Scheduler.GetCurrentTime().ToString(), dataChunk.Type.ToString(), dataChunk.Tsn.ToString(), dataChunk.StreamSequenceNumber.ToString(),
                            dataChunk.StreamIdentifier.ToString()));
                    }
                    else {
                        _log.Verbose(string.Format("SCTP packet received by manager contains chunk of type {1}.", Scheduler.GetCurrentTime().ToString(), chunk.Type.ToString()));
                    }
                }
                // INIT and INIT ACK are handled only as the first chunk, and processing of the
                // packet ends after them. INIT is answered in ClosedNeverOpened, CookieWait and
                // CookieEchoed, so an INIT can still be answered after this side has sent its own.
                if (packet.Chunks[chunkNumber].Type == ChunkType.Initiation) {
                    lock (_StateLock) {
                        // only listen to first chunk in the packet
                        if (
                            ((_InnerState == TcbState.ClosedNeverOpened) ||
                             (_InnerState == TcbState.CookieWait) ||
                             (_InnerState == TcbState.CookieEchoed)) &&
                            chunkNumber == 0
                        ) {
                            RespondWithINIT_ACK((InitChunk)packet.Chunks[0]);
                        }
                        else {
                            _log.Debug("SCTP: Association not in CLOSED, COOKIE WAIT or COOKIE ECHOED state when INIT received or control chunk not the first in sequence. Stale packet?");
                        }
                    }
                    keepProcessing = false; //can not react to anything else until common header verification
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.InitiationAck) {
                    lock (_StateLock) {
                        //only listen to first chunk in the packet
                        if (_InnerState == TcbState.CookieWait && chunkNumber == 0) {
                            // INIT ACK is acted on only in CookieWait; a repeated INIT ACK after
                            // moving to CookieEchoed is ignored.
                            RespondWithCOOKIE_ECHO((InitAckChunk)packet.Chunks[0]);
                        }
                        else {
                            _log.Debug("SCTP: Association not in COOKIE_WAIT state when INIT_ACK received or control chunk not the first in sequence. Stale packet?");
                        }
                    }
                    keepProcessing = false; //can not react to anything else until common header verification
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.CookieEcho) {
                    // An accepted COOKIE ECHO lets later chunks in the same packet, such as
                    // bundled DATA, be processed in the now Established state. A rejected one, or
                    // one that is not first, stops the loop.
                    lock (_StateLock) {
                        // only listen to first chunk in the packet
                        if (
                            (State == TransportState.Connecting ||
                             _InnerState == TcbState.Established ||
                             _InnerState == TcbState.ClosedNeverOpened) &&
                            chunkNumber == 0
                        ) {
                            if (!RespondWithCOOKIE_ACK((CookieEchoChunk)packet.Chunks[0], packet.Header)) {
                                keepProcessing = false;
                                break;
                            }
                        }
                        else {
                            keepProcessing = false;
                            _log.Debug("SCTP: Cookie received in state other than CLOSED or control chunk not the first in sequence. Stale packet?");
                        }
                    }

                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.CookieAck) {
                    lock (_StateLock) {
                        // only listen to first chunk in the packet
                        if (_InnerState == TcbState.CookieEchoed && chunkNumber == 0) {
                            _InnerState = TcbState.Established;
                            if (_ErrorToCombineWithCookieEcho != null) {
                                _SendControlChunkQueue.Enqueue(_ErrorToCombineWithCookieEcho);
                                _ErrorToCombineWithCookieEcho = null;
                                _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                            }
                        }
                        else if (_InnerState != TcbState.CookieEchoed) {
                            keepProcessing = true;
                            _log.Debug("SCTP: Cookie_ACK received in state other than SCTPStates.COOKIE_ECHOED. Ignoring the Cookie_ACK chunk. If there are other chunks in the packet, they will be examined.");
                        }
                        else {
                            keepProcessing = true;
                            _log.Debug("SCTP: Cookie_ACK control chunk not the first in packet sequence. Droping packet.");
                        }
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.ForwardCumulativeTSN) {
                    // FORWARD TSN is applied only when partial reliability is in use for this
                    // association; otherwise it is reported back as unrecognized.
                    // ProcessForwardTsnChunk returning false makes the SACK immediate. Outside
                    // these three states the chunk is dropped without a report.
                    if (_InnerState == TcbState.Established || _InnerState == TcbState.Closing || _InnerState == TcbState.CookieEchoed) {
                        var prSupport = _TCB.PartialReliabilitySupport;
                        if (prSupport != null && prSupport.PartialReliabilityUsedInThisAssociation) {
                            _TCB.RemoteLikelyInConnectedState = true;
                            var forwardtsnChunk = (ForwardTsnChunk)packet.Chunks[chunkNumber];
                            if (_log.IsVerboseEnabled) {
                                _log.Verbose(string.Format("SCTP: Received Forward TSN chunk with the New Cumulative Tsn Ack {0} at {1}", forwardtsnChunk.NewCumulativeTsnAck.ToString(), Scheduler.GetCurrentTime().ToString()));
                            }
                            lock (_StateLock) { // avoid race condition since transmit thread works on same data
                                                // process forward tsn skipping indicated sequences in the receive data queue
                                sackImmediately |= !_ReceiveDataQueue.ProcessForwardTsnChunk(forwardtsnChunk);
                            }
                        }
                        else {
                            _log.Debug("SCTP: remote sent Forward Cumulative TSN chunk, but this party has not enabled support for partial reliability OR PR was not negotiated. Ignoring this chunk and reporting it as unrecognied to the other party.");
                            unrecognizedChunksToReportBackToPeer.Add(packet.Chunks[chunkNumber]);
                        }
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.Data) {
                    // DATA outside Established, Closing or CookieEchoed is dropped without a log.
                    if (_InnerState == TcbState.Established || _InnerState == TcbState.Closing || _InnerState == TcbState.CookieEchoed) {
                        numberOfDataChunksIn += 1;
                        DataChunk dataChunk = ((DataChunk)packet.Chunks[chunkNumber]);
                        // Any DATA chunk with SackImmediately set makes the SACK due now, even if
                        // the chunk turns out to be a duplicate.
                        sackImmediately |= dataChunk.SackImmediately;

                        lock (_StateLock) { // avoid race condition since transmit thread works on same data
                            _TCB.RemoteLikelyInConnectedState = true;
                            // CompareTsns returning 1 is treated as the chunk's TSN being newer,
                            // with wraparound, so GreatestReceivedTsn only moves forward.
                            if (DataChunk.CompareTsns(dataChunk.Tsn, _TCB.GreatestReceivedTsn) == 1) {
                                _TCB.GreatestReceivedTsn = dataChunk.Tsn;
                                if (_log.IsVerboseEnabled) {
                                    _log.Verbose("Updating greatest received TSN to " + _TCB.GreatestReceivedTsn.ToString());
                                }
                            }

                            // A chunk is stored and tracked only if it is above the cumulative ACK
                            // and not already queued. Duplicates still count in
                            // numberOfDataChunksIn, which drives the duplicate test below.
                            if (DataChunk.CompareTsns(dataChunk.Tsn, _ReceiveDataQueue.CumulativeACK) == 1 && _ReceiveDataQueue.GetChunk(dataChunk.Tsn) == null) {
                                numberOfNewDataChunks += 1;
                                _ReceiveDataQueue.Add(dataChunk);
                                _ReceiveMessageTracker.Track(dataChunk);
                            }
                        }
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.Sack) {
                    // The stored SACK is replaced unless CompareTsns returns 2 against the stored
                    // cumulative ACK. The outgoing loop processes whatever is stored on its next
                    // pass, and shouldSendSack makes that pass run at once.
                    if (_InnerState == TcbState.Established || _InnerState == TcbState.Closing || _InnerState == TcbState.CookieEchoed) {
                        _TCB.RemoteLikelyInConnectedState = true;
                        // update only when there is a fresher SACK
                        if (
                            _TCB.FreshestReceivedSack == null ||
                            DataChunk.CompareTsns(((SackChunk)packet.Chunks[chunkNumber]).CumulativeTsnAck, _TCB.FreshestReceivedSack.CumulativeTsnAck) < 2
                        ) {
                            if (_log.IsVerboseEnabled) {
                                if (_TCB.FreshestReceivedSack != null) {
                                    _log.Verbose(string.Format("New SACK received with the cumulative TSN ACK of {1}, while association's cumulative ACK is {2} at {0}",
                                        Scheduler.GetCurrentTime().ToString(), ((SackChunk)packet.Chunks[chunkNumber]).CumulativeTsnAck.ToString(),
                                        _TCB.FreshestReceivedSack.CumulativeTsnAck.ToString()));
                                }
                                else {
                                    _log.Debug(string.Format("New SACK received with the cumulative TSN ACK of {1} at {0}", Scheduler.GetCurrentTime().ToString(), ((SackChunk)packet.Chunks[chunkNumber]).CumulativeTsnAck.ToString()));
                                }
                            }
                            _TCB.FreshestReceivedSack = (SackChunk)packet.Chunks[chunkNumber];
                            shouldSendSack = true;
                        }
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.Heartbeat) {
                    // A HEARTBEAT is answered with a HEARTBEAT ACK carrying the same info, queued
                    // as a control chunk. Errors while building it are logged, and the rest of the
                    // packet is still processed.
                    if (_InnerState == TcbState.Established || _InnerState == TcbState.Closing || _InnerState == TcbState.CookieEchoed) {
                        try {
                            HeartbeatChunk hb = (HeartbeatChunk)packet.Chunks[chunkNumber];
                            if (_log.IsVerboseEnabled) {
                                _log.Verbose(string.Format("SCTP: Received a heartbeat. Sending HEARTBEAT_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                            }
                            HeartbeatAckChunk ack = new HeartbeatAckChunk(hb.HeartbeatInfo);
                            if (ack != null) {
                                lock (_StateLock) {
                                    _SendControlChunkQueue.Enqueue(ack);
                                    _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                                }
                            }
                        }
                        catch (Exception hbex) {
                            _log.Debug(string.Format("Failure to process incoming SCTP Heartbeats: {0}", hbex.ToString()));
                        }
                    }
                    else {
                        if (_log.IsVerboseEnabled) {
                            _log.Verbose(string.Format("SCTP: Received a heartbeat; discarding it because the association is in state {1} at {0}.", Scheduler.GetCurrentTime().ToString(), _InnerState.ToString()));
                        }
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.HeartbeatAck) {
                    // HEARTBEAT ACK and ABORT are only logged; an ABORT does not change the
                    // association state.
                    if (_log.IsVerboseEnabled) {
                        _log.Verbose(string.Format("SCTP: Received a heartbeat ack at {0}.", Scheduler.GetCurrentTime().ToString()));
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.Abort) {
                    if (_log.IsVerboseEnabled) {
                        var chunk = ((AbortChunk)packet.Chunks[chunkNumber]);
                        if (chunk.ErrorCauses != null) {
                            _log.Verbose(string.Format("SCTP:  Received ABORT from another peer containing {1} error causes at {0}.", Scheduler.GetCurrentTime().ToString(), chunk.ErrorCauses.Length.ToString()));
                        }
                        else {
                            _log.Verbose(string.Format("SCTP:  Received ABORT from another peer containing no error causes at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }
                    }
                    else {
                        _log.Debug("SCTP: Received ABORT from another peer.");
                    }
                }
                else if (packet.Chunks[chunkNumber].Type == ChunkType.Error) {
                    // Causes in a received ERROR can turn off partial reliability through
                    // ProcessError.
                    ProcessError((ErrorChunk)packet.Chunks[chunkNumber]);
                }

                chunkNumber += 1;


            } //end chunk processing loop
            // Unrecognized chunks found by the parser join those rejected above; each becomes one
            // cause in a single ERROR chunk.
            if (packet.UnrecognizedChunksThatShouldBeReportedToSender != null) {
                unrecognizedChunksToReportBackToPeer.AddRange(packet.UnrecognizedChunksThatShouldBeReportedToSender);
            }

            if (unrecognizedChunksToReportBackToPeer.Count > 0) {
                var unrecognizedChunksToReportBackToPeerArray = unrecognizedChunksToReportBackToPeer.ToArray();
                if (unrecognizedChunksToReportBackToPeerArray.Length != 0) {
                    if (_log.IsVerboseEnabled) {
                        _log.Verbose(string.Format("SCTP: Reporting unrecognised chunks to the other peer at {0}.", Scheduler.GetCurrentTime().ToString()));
                    }
                    // create error parameters within errors w/ error bodies
                    UnrecognizedChunkType[] errorCauses = new UnrecognizedChunkType[unrecognizedChunksToReportBackToPeerArray.Length];
                    for (int i = 0; i < unrecognizedChunksToReportBackToPeerArray.Length; i++) {
                        errorCauses[i] = new UnrecognizedChunkType(unrecognizedChunksToReportBackToPeerArray[i]);
                    }
                    // create error chunk that contains the desired parameters
                    var errorChunk = new ErrorChunk((ErrorCause[])errorCauses);
                    lock (_StateLock) {
                        _SendControlChunkQueue.Enqueue(errorChunk);
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                    }
                }
            }

            // The state is checked again, first outside and then inside the lock, because handling
            // the chunks above can end the association; delivery and SACK scheduling are skipped
            // in that case.
            if (IsTerminatingOrTerminated()) {
                return false;
            }

            lock (_StateLock) { // avoid race condition since transmit thread works on same data
                if (IsTerminatingOrTerminated()) {
                    return false;
                }
                // Delivery runs only when this packet carried DATA. Each complete message is
                // assembled and raised while _StateLock is held, so OnMessage handlers run under
                // the lock.
                if (numberOfDataChunksIn > 0 && _ReceiveDataQueue.Count > 0) {
                    // raise received messages
                    foreach (var packetSegment in _ReceiveMessageTracker.GetRaisableMessages(_ReceiveDataQueue.CumulativeACK, _ReceiveDataQueue.GapAckBlocks)) {
                        // The TSN of each segment's second element is passed as the message's last
                        // TSN; RaiseReceivedMessage walks back from it.
                        RaiseReceivedMessage(packetSegment[1].Tsn);
                    }
                    bool keepRemoving = true;
                    // Raised chunks are removed from the front of the queue, stopping at the first
                    // unraised chunk so gaps and partial messages stay. Example: with 10 and 11
                    // raised and 12 not, 10 and 11 are removed and 12 stays.
                    var chunk = _ReceiveDataQueue.GetChunk(_ReceiveDataQueue.EarliestTSN);

                    while (keepRemoving && chunk != null) {
                        if (chunk.Raised) {

                            _ReceiveDataQueue.Remove(chunk.Tsn);
                        }
                        else {
                            keepRemoving = false;
                        }
                        chunk = _ReceiveDataQueue.GetNextChunk(chunk.Tsn);
                    }
                    // The TCB's cumulative TSN is kept equal to the receive queue's cumulative ACK
                    // after the removals.
                    _TCB.GreatestCumulativeTsnReceived = _ReceiveDataQueue.CumulativeACK;
                }
            }
            if (shouldSendSack || numberOfDataChunksIn > 0) {
                bool requestSackLoopForImmediately = false;
                lock (_StateLock) {
                    var alterCondition = GetNewDataPacketCountTrigger();
                    // SackCounter counts packets that carried DATA, not individual chunks.
                    if (numberOfDataChunksIn > 0) { // we got data, so schedule to transmit the sack
                        _TCB.SackCounter++;
                        // Both counts are ints, so the division is integer: 3 new of 3 gives 1 and
                        // keeps the delay, while 2 new of 3 gives 0, below 0.4. Any duplicate or
                        // stale chunk in the packet therefore makes the SACK due now.
                        if (numberOfNewDataChunks / numberOfDataChunksIn < 0.4f) { // some chunks were duplicates, speed up acknowledgement
                            _TCB.EarliestAllowedSackSendTime = Scheduler.GetCurrentTime();
                            requestSackLoopForImmediately = true;
                            if (_log.IsVerboseEnabled) {
                                _log.Verbose("Latest SCTP Packet contained too many retransmitted chunks. Sending SACK immediately.");
                            }
                        }
                    }
                    if (shouldSendSack) {
                        requestSackLoopForImmediately = true;
                    }
                    // A SACK-immediately request, or reaching 4 DATA packets, makes the SACK due
                    // now. Example: over three packets SackCounter goes 1, 2, 3 and each waits;
                    // the fourth packet raises it to 4 and the SACK is sent.
                    if (sackImmediately || _TCB.SackCounter >= alterCondition) {
                        if (_log.IsVerboseEnabled) {
                            if (sackImmediately) {
                                _log.Verbose("One of received DATA chunks contained SACK-Immediately bit set. Will transmit SACK immediately.");
                            }
                            else {
                                _log.Verbose("SACK counter exceeded. Will transmit SACK now.");
                            }
                        }
                        _TCB.EarliestAllowedSackSendTime = Scheduler.GetCurrentTime();
                        requestSackLoopForImmediately = true;
                    }
                    else if (_TCB.SackCounter < alterCondition && numberOfDataChunksIn > 0) {
                        // Otherwise the first DATA packet starts a 500 delay: the due time is set
                        // and, if the outgoing item is not already scheduled, it is added with
                        // delay 500 so later SACKs are combined into one. Later packets keep the
                        // due time and trigger only once it has passed.
                        if (_TCB.EarliestAllowedSackSendTime == ScheduledItem.Unset) {
                            _TCB.EarliestAllowedSackSendTime = 500 + Scheduler.GetCurrentTime();
                            // don't trigger yet, so that SACKs can be coalesced
                            if (!_Scheduler.ItemIsScheduled(_OutgoingQueueScheduledItem)) {
                                int countdown = 500;
                                if (_log.IsVerboseEnabled) {
                                    _log.Verbose(string.Format("Starting countdown to sending new data. Scheduling outgoing queue processing in {0}", countdown.ToString()));
                                }
                                _OutgoingQueueScheduledItem.Delay = countdown;
                                _Scheduler.Add(_OutgoingQueueScheduledItem);
                            }
                        }
                        else if (_TCB.EarliestAllowedSackSendTime < Scheduler.GetCurrentTime()) {
                            requestSackLoopForImmediately = true;
                        }
                    }
                    // The triggered pass bundles the SACK once its due time is reached, along with
                    // any SACK processing requested by shouldSendSack.
                    if (requestSackLoopForImmediately) {
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem); // process outgoing queue
                    }
                }
            }


            return true;
        }

        /// <summary>
        /// Determines whether the SCTP transport is terminating or terminated.
        /// </summary>
        /// <returns><c>true</c> if is terminating or terminated; otherwise, <c>false</c>.</returns>
        private bool IsTerminatingOrTerminated() {
            return (State == TransportState.Closing || State == TransportState.Closed || State == TransportState.Failing || State == TransportState.Failed);
        }

        /// <summary>
        /// Processes the SCTP Error chunk that was received from the other party.
        /// </summary>
        /// <param name="chunk">Chunk.</param>
        private void ProcessError(ErrorChunk chunk) {
            // Two causes are acted on: UnrecognizedChunkType naming FORWARD TSN, and
            // UnrecognizedParameters containing Forward-TSN-Supported. Both mark the peer as
            // lacking partial reliability, creating the support object with local support enabled
            // if it is missing; every other cause is ignored.
            foreach (var error in chunk.ErrorCauses) {
                var causeId = error.CauseCode;
                if (causeId == ErrorCauseCodes.UnrecognizedChunkType) {
                    var cast = ((UnrecognizedChunkType)error);
                    if (cast.UnrecognizedChunk.Type == ChunkType.ForwardCumulativeTSN) {
                        var prSupport = _TCB.PartialReliabilitySupport;
                        if (prSupport == null) {
                            prSupport = new PartialReliabilitySupportParameters(true);
                            _TCB.PartialReliabilitySupport = prSupport;
                        }
                        prSupport.RemoteIndicatedLackOfPRSupport = true;
                        _log.Debug("SCTP: Remote party indicates that it does not recognise SCTP Forward Cumulative TSN Chunk. Partial Reliability extension will be disabled for data stream.");
                    }
                }
                else if (causeId == ErrorCauseCodes.UnrecognizedParameters) {
                    var cast = ((UnrecognizedParameters)error);
                    foreach (var parameters in cast.Parameters) {
                        // only the partial reliability extension is handled
                        if (parameters.Type == ParameterTypes.ForwardTsnSupported) {
                            var prSupport = _TCB.PartialReliabilitySupport;
                            if (prSupport == null) {
                                prSupport = new PartialReliabilitySupportParameters(true);
                                _TCB.PartialReliabilitySupport = prSupport;
                            }
                            prSupport.RemoteIndicatedLackOfPRSupport = true;
                            _log.Debug("SCTP: Remote party indicates that it does not recognise SCTP Forward-TSN-Supported-Parameter. Partial Reliability extension will be disabled for data stream.");
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Assembles the message that ends with the given TSN from the received chunks.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="tsnArray">TSNs of the chunks that make up the message.</param>
        /// <param name="currentTSN">TSN of the last chunk of the message.</param>
        private void AssembleMessage(out byte[] message, out long[] tsnArray, long currentTSN) {
            // Walks backward from the message's last TSN through DecrementTSN until it finds a
            // chunk with Beginning set, collecting chunks and TSNs end-first. If a TSN is missing,
            // it logs an error and stops with what it has. Example: TSNs 10 (beginning), 11 and
            // 12, starting at 12, collect 12, 11, 10.
            bool condition = false;
            List<DataChunk> chunkList = new List<DataChunk>();
            List<LongHolder> tsnList = new List<LongHolder>(); // to return TSN's of the chunks that make up the message for identification purposes
            ByteCollection buffer = new ByteCollection();
            // extract chunks from the received chunks queue
            lock (_StateLock) {
                while (!condition) {
                    chunkList.Add(_ReceiveDataQueue.GetChunk(currentTSN));
                    tsnList.Add(new LongHolder(currentTSN));
                    if (_ReceiveDataQueue.GetChunk(currentTSN).Beginning) {
                        condition = true;
                    }
                    else {
                        currentTSN = DataChunk.DecrementTSN(currentTSN);
                        if (_ReceiveDataQueue.GetChunk(currentTSN) == null) {
                            _log.Error("SCTP: While assembling, did not encounter the beginning of the message in the receiving queue.");
                            condition = true;
                        }
                    }
                }
            }
            // order of chunk list is from the end to the beginning
            for (int i = chunkList.Count - 1; i > -1; i--) {
                buffer.AddRange(chunkList[i].UserData);
            }
            message = buffer.ToArray();
            tsnArray = new long[tsnList.Count];
            for (int i = 0; i < tsnArray.Length; i++) {
                tsnArray[i] = tsnList[i].Value;
            }
        }

        /// <summary>
        /// Assembles the message and raises the received message event.
        /// </summary>
        /// <param name="tsn">TSN of the last chunk of the message.</param>
        private void RaiseReceivedMessage(long tsn) {
            long[] tsnArray;
            byte[] messageBytes;
            AssembleMessage(out messageBytes, out tsnArray, tsn);
            // Stream id, payload type and unordered flag come from the message's last chunk. The
            // chunks are marked Raised after the handler returns, which lets the receive path
            // remove them; they are marked even when no handler is set.
            var messageEvent = OnMessage;
            if (messageEvent != null) {
                messageEvent(
                    new Message(DataBuffer.Wrap(messageBytes), _ReceiveDataQueue.GetChunk(tsn).StreamIdentifier) {
                        PayloadType = _ReceiveDataQueue.GetChunk(tsn).PayloadProtocolIdentifier,
                        Unordered = _ReceiveDataQueue.GetChunk(tsn).Unordered,
                    }
                 );
            }
            for (int j = 0; j < tsnArray.Length; j++) {
                _ReceiveDataQueue.GetChunk(tsnArray[j]).Raised = true;
            }
        }

        #region Constructors.

        /// <summary>
        /// Creates a new SCTP transport on the default port.
        /// </summary>
        /// <param name="lockObject">Lock object.</param>
        /// <param name="scheduler">Scheduler.</param>
        /// <param name="innerTransportPrimary">Primary underlying transport.</param>
        /// <param name="innerTransportAlternative">Alternative underlying transport.</param>
        /// <param name="requestedOutboundStreams">Outbound streams requested.</param>
        /// <param name="maxIncomingStreams">Max incoming streams.</param>
        /// <param name="advertisedReceiverWindow">Advertised receiver window.</param>
        public Transport(object lockObject, Scheduler scheduler, BundleTransport innerTransportPrimary, BundleTransport innerTransportAlternative, int requestedOutboundStreams, int maxIncomingStreams,
                         long advertisedReceiverWindow) : this(lockObject, scheduler, innerTransportPrimary, innerTransportAlternative, requestedOutboundStreams, maxIncomingStreams, advertisedReceiverWindow, DefaultPort) { }

        /// <summary>
        /// Creates a new SCTP transport.
        /// </summary>
        /// <param name="lockObject">Lock object.</param>
        /// <param name="scheduler">Scheduler.</param>
        /// <param name="innerTransportPrimary">Primary underlying transport.</param>
        /// <param name="innerTransportAlternative">Alternative underlying transport.</param>
        /// <param name="requestedOutboundStreams">Outbound streams requested.</param>
        /// <param name="maxIncomingStreams">Max incoming streams.</param>
        /// <param name="advertisedReceiverWindow">Advertised receiver window.</param>
        /// <param name="port">Port.</param>
        public Transport(object lockObject, Scheduler scheduler, BundleTransport innerTransportPrimary, BundleTransport innerTransportAlternative, int requestedOutboundStreams, int maxIncomingStreams,
                         long advertisedReceiverWindow, int port) {
            // Both data queues share the caller's lock, and Id is generated anew for each
            // instance.
            _StateLock = lockObject;
            _SendDataQueue = new SendDataQueue(_StateLock);
            _ReceiveDataQueue = new ReceiveDataQueue(_StateLock);
            _Scheduler = scheduler;
            Id = Utility.GenerateId();
            // A null primary transport is only logged; Start reads _InnerTransport.DtlsTransport,
            // so a primary transport must be present by then.
            if (innerTransportPrimary == null) {
                _log.Error("Null inner transport argument.");
            }
            _InnerTransport = innerTransportPrimary;
            _InnerTransportAlternative = innerTransportAlternative;
            // t3timer takes the smaller of 500 and GetT3TimerExtension's 3000, so it stays 500 and
            // is passed as the outgoing item's third argument; the item's own delay starts at 0.
            int t3timer = 500;
            int t3offset = GetT3TimerExtension();
            if (t3timer > t3offset) {
                t3timer = t3offset;
            }

            _OutgoingQueueScheduledItem = new ScheduledItem(ProcessOutgoingQueueLoop, 0, t3timer, ScheduledItem.Unset, ScheduledItem.Unset);
            // Both stream counts must be at least 1 before the TCB is built from them.
            if (maxIncomingStreams < 1) {
                throw new Exception("SCTP: Maximum supported number of inbound channels must be at least 1");
            }
            if (requestedOutboundStreams < 1) {
                throw new Exception("SCTP: Desirable number of outbound channels must be at least 1");
            }
            _TCB = new TransmissionControlBlock(requestedOutboundStreams, maxIncomingStreams, advertisedReceiverWindow);
            // The static window cap of 500 is set on the TCB before the congestion control manager
            // is created on that TCB.
            _TCB.MaximumStaticCongestionWindow = 500;
            _CongestionControlManager = new CongestionControlManager(_TCB);
            _CongestionControlManager.Initialize();
            _RetransmissionTimer = new RetransmissionTimer();
            _ReceiveMessageTracker = new ReceiveMessageTracker(_TCB);
            Port = port;
            _SendControlChunkQueue = new SendControlChunkQueue();
            // Partial reliability starts disabled locally; setting
            // LocalSupportsPartialReliabilityExtension before Start offers it to the peer.
            _TCB.PartialReliabilitySupport = new PartialReliabilitySupportParameters(false); // partial reliability is not used by default
        }
        #endregion


        #region Chunk Processing methods.

        /// <summary>
        /// Responds to COOKIE_ECHO with a COOKIE_ACK. Imports the parameters from the cookie, enters established state and sends COOKIE_ACK to other peer
        /// </summary>
        /// <returns><c>true</c>, if its semantics are free of any errors.</returns>
        /// <param name="incomingCOOKIEECHOChunk">Incoming COOKIE_ECHO.</param>
        /// <param name="header">Header.</param>
        private bool RespondWithCOOKIE_ACK(CookieEchoChunk incomingCOOKIEECHOChunk, CommonHeader header) {
            // Without the cookie secret key, or when the cookie cannot be parsed with it, the echo
            // is rejected and the caller stops processing the packet.
            int bytesParsed = 0;
            if (_TCB.SecretKeyForCookie == null) {
                _log.Error("SCTP: missing secret key to extract cookie.");
                return false;
            }
            StateCookie cookie = StateCookie.ParseBytes(incomingCOOKIEECHOChunk.CookieBytes, out bytesParsed, _TCB.SecretKeyForCookie);
            if (cookie == null) {
                _log.Error("SCTP: Could not extract cookie.");
                return false;
            }
            // The TCB rebuilt from the cookie carries the tags and TSN state proposed in the INIT
            // ACK that produced the cookie.
            TransmissionControlBlock newTCB = new TransmissionControlBlock(cookie);

            if (_InnerState == TcbState.ClosedNeverOpened) {
                // Never-opened path: the header tag must equal the local tag stored in the cookie,
                // and the cookie must be no more than 12000 old. Example: a cookie with timestamp
                // 100000 is accepted up to time 112000.
                if (header.VerificationTag == newTCB.MyVerificationTag) {
                    if (cookie.Timestamp + 12000 >= Scheduler.GetCurrentTime()) {
                        if (_log.IsVerboseEnabled) {
                            _log.Verbose(string.Format("SCTP: Received a valid COOKIE_ECHO at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }
                        else {
                            _log.Debug("SCTP: Received a valid COOKIE_ECHO.");
                        }
                        // new TCB from cookie
                        _TCB.ImportTcbParameters(newTCB);
                        _InnerState = TcbState.Established;
                        if (_log.IsVerboseEnabled) {
                            _log.Verbose(string.Format("SCTP: Sending COOKIE_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }
                        else {
                            _log.Debug("SCTP: Sending COOKIE_ACK.");
                        }
                        CookieAckChunk cookieAckChunk = new CookieAckChunk();
                        _SendControlChunkQueue.Enqueue(cookieAckChunk);
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                        return true;
                    }
                    else {
                        // A stale cookie gets an ERROR whose value is timestamp + 12000 - now,
                        // which is negative once stale; for example, now 113000 gives -1000. The
                        // echo is then rejected.
                        StaleCookieError staleCookieError = new StaleCookieError(cookie.Timestamp + 12000 - Scheduler.GetCurrentTime());
                        ErrorChunk errorChunk = new ErrorChunk(new ErrorCause[] { staleCookieError });
                        _SendControlChunkQueue.Enqueue(errorChunk);
                        _log.Debug("SCTP: Stale cookie at initiation stage.");
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                        return false;
                    }
                }
                else { // ignore mismatched echo
                    return false;
                }
            }
            else if (_InnerState == TcbState.CookieEchoed || _InnerState == TcbState.Established) { // peer may have resent the cookie because our COOKIE_ACK was lost

                // In CookieEchoed or Established, a fresh cookie is accepted only when its local
                // tag equals ours. Either way a COOKIE ACK is queued, which also answers a COOKIE
                // ECHO resent after a lost COOKIE ACK.
                if (cookie.Timestamp + 12000 >= Scheduler.GetCurrentTime()) {
                    if (_TCB.MyVerificationTag == newTCB.MyVerificationTag) {
                        if (_InnerState == TcbState.CookieEchoed) {
                            if (_log.IsVerboseEnabled) {
                                _log.Verbose(string.Format("SCTP: Received a valid COOKIE_ECHO in Cookie Echoed state at {0}.", Scheduler.GetCurrentTime().ToString()));
                            }
                            else {
                                _log.Debug("SCTP: Received a valid COOKIE_ECHO in Cookie Echoed state.");
                            }
                            // new TCB from cookie
                            _TCB.ImportTcbParameters(newTCB);
                            _InnerState = TcbState.Established;
                        }
                        else { // duplicate cookie received while established
                            // When already established only the peer tag is refreshed; TSN and
                            // stream state stay untouched.
                            if (_TCB.PeerVerificationTag != newTCB.PeerVerificationTag) {
                                _TCB.PeerVerificationTag = newTCB.PeerVerificationTag; // update peer verification tag without copying over older, perhaps processed chunks
                                _log.Debug("SCTP: Updating peer verification tag from incoming Cookie.");
                            }
                            if (_log.IsVerboseEnabled) {
                                _log.Verbose(string.Format("SCTP: Received a valid duplicate COOKIE_ECHO. Re-sending COOKIE_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                            }
                            else {
                                _log.Debug("SCTP: Received a valid duplicate COOKIE_ECHO. Re-sending COOKIE_ACK.");
                            }
                        }
                        if (_log.IsVerboseEnabled) {
                            _log.Verbose(string.Format("SCTP: sending COOKIE_ACK at {0}.", Scheduler.GetCurrentTime().ToString()));
                        }
                        else {
                            _log.Debug("SCTP: sending COOKIE_ACK.");
                        }
                        CookieAckChunk cookieAckChunk = new CookieAckChunk();
                        _SendControlChunkQueue.Enqueue(cookieAckChunk);
                        _Scheduler.Trigger(_OutgoingQueueScheduledItem);
                        return true;
                    }
                    else { // ignore echo completely
                        return false;
                    }
                }
                else {
                    return false;
                }
            }
            else {
                // In any other state, such as CookieWait, Closed or Failed, the cookie is
                // rejected.
                return false;
            }

        }

        /// <summary>
        /// Responds to INIT_ACK with the COOKIE_ECHO
        /// </summary>
        /// <param name="incomingINITACKChunk">Incoming INIT ack.</param>
        private void RespondWithCOOKIE_ECHO(InitAckChunk incomingINITACKChunk) {
            // Each validation failure here calls CloseOnFailure and sends nothing: a missing
            // cookie, an initiate tag of 0, or zero usable outbound streams.
            byte[] cookieBytes = incomingINITACKChunk.StateCookieChunk.StateCookieBytes;
            if (cookieBytes == null) {
                string message = "SCTP: init ack does not contain properly reflected cookie.";
                _log.Error(message);
                var ex = new Exception(message);
                CloseOnFailure(ex);
                return;
            }
            // create cookie chunk with cookie from InitAck
            CookieEchoChunk cookieChunk = new CookieEchoChunk(cookieBytes);
            ResendArgs resendArgs = new ResendArgs(TcbState.CookieEchoed);
            resendArgs.Type = ChunkType.CookieEcho;
            // The resend item is built as in Initiate but targets CookieEchoed, so ResendPacket
            // keeps resending the COOKIE ECHO packet and InitializationFailure closes the
            // association if no COOKIE ACK moves the state on. BuildSctpPacket schedules it when
            // the packet is built.
            ScheduledItem initScheduledItem = new ScheduledItem(ResendPacket, 200, 200, 10000, ScheduledItem.Unset);
            initScheduledItem.State = resendArgs;
            initScheduledItem.TimeoutCallback = InitializationFailure;
            _InitiationControlChunkScheduledItem = initScheduledItem;
            cookieChunk.ResendScheduledItem = initScheduledItem;
            // update tcb status and examine received chunk
            if (incomingINITACKChunk.InitiateTag == 0) {
                string message = "SCTP: initiate tag is 0. Aborting association establishment.";
                _log.Error(message);
                var ex = new Exception(message);
                CloseOnFailure(ex);
                return;
            }
            _TCB.PeerVerificationTag = incomingINITACKChunk.InitiateTag;
            _TCB.PeerReceiverWindowCredit = incomingINITACKChunk.AdvertisedReceiverWindowCredit;
            int inboundStreams = incomingINITACKChunk.NumberOfInboundStreams;
            // Outbound streams shrink to the peer's inbound count: 16 requested and 10 offered
            // gives 10. A peer offering 0 ends the association in the next check.
            if (inboundStreams < _TCB.OutboundStreams.Count) {
                _TCB.OutboundStreams = new StreamCollection(inboundStreams);
            }
            if (_TCB.OutboundStreams.Count == 0) {
                string message = "SCTP: The number of outbound streams must be a positive value.";
                _log.Error(message);
                var ex = new Exception(message);
                CloseOnFailure(ex);
                return;
            }
            bool isPartialReliabilityNegotiated = false;
            if (incomingINITACKChunk.AuthenticatedChunksParameters != null &&
                incomingINITACKChunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint == true) {
                _log.Debug("Remote party supports optional SCTP authenticated chunks feature, which is not yet supported by this party. Authenticated chunks feature will be disabled in this association");
            }
            // Partial reliability is used only if both sides support it and the peer did not
            // report Forward-TSN-Supported as unrecognized.
            if (incomingINITACKChunk.PartialReliabilityParameters != null &&
                incomingINITACKChunk.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint) {
                // remote side supports partial reliability
                if (LocalSupportsPartialReliabilityExtension) {
                    _log.Debug("SCTP partial reliability has been negotiated for data stream.");
                    isPartialReliabilityNegotiated = true;
                }
                else {
                    _log.Debug("Remote party supports optional SCTP partial reliability feature, support for which is currently disabled for the local party. Partial reliability extension support is currently in beta and maybe enabled via DataStream.SupportsSctpPartialReliabilityExtension. Partial reliability feature will be disabled in this association");
                }
            }
            if (incomingINITACKChunk.DynamicAddressReconfigurationParameters != null &&
                incomingINITACKChunk.DynamicAddressReconfigurationParameters.DynamicAddressReconfigurationSupportedByThisEndpoint) {
                _log.Debug("Remote party supports optional SCTP address reconfiguration feature, which is not yet supported by this party. Address reconfiguration feature will be disabled in this association");
            }
            // take care of unrecognised parameters reported in the INIT_ACK
            if (incomingINITACKChunk.UnrecognizedParameter != null) {
                foreach (var parameter in incomingINITACKChunk.UnrecognizedParameter.UnrecognizedParameters) {
                    if (parameter.Type == ParameterTypes.ForwardTsnSupported) {
                        var prSupport = _TCB.PartialReliabilitySupport;
                        if (prSupport == null) {
                            prSupport = new PartialReliabilitySupportParameters(true);
                            _TCB.PartialReliabilitySupport = prSupport;
                        }
                        prSupport.RemoteIndicatedLackOfPRSupport = true;
                        _log.Debug("SCTP: Remote party indicates that it does not recognise SCTP Forward-TSN-Supported-Parameter. Partial Reliability extension will be disabled for data stream.");
                        // extension is not supported
                        isPartialReliabilityNegotiated = false;
                    }
                }
            }
            // Receive-side TSN state starts one below the peer's initial TSN, so the peer's first
            // DATA chunk is the first TSN above the cumulative ACK.
            _TCB.GreatestReceivedTsn = DataChunk.DecrementTSN(incomingINITACKChunk.InitialTsn);
            _TCB.GreatestCumulativeTsnReceived = _TCB.GreatestReceivedTsn;
            _ReceiveDataQueue.InitialTSN = incomingINITACKChunk.InitialTsn;

            // Assigned directly on the TCB, so this transition raises no OnStateChange and State
            // keeps reporting Connecting.
            _TCB.State = TcbState.CookieEchoed; // change state the moment we send COOKIE_ECHO over (no guarantees of success)
            if (isPartialReliabilityNegotiated) {
                _TCB.PartialReliabilitySupport.PartialReliabilityUsedInThisAssociation = true;
            }
            else {
                _TCB.PartialReliabilitySupport.PartialReliabilityUsedInThisAssociation = false;
            }
            if (_log.IsVerboseEnabled) {
                _log.Verbose(string.Format("SCTP: sending COOKIE_ECHO at {0} and moving into the COOKIE_ECHOED state.", Scheduler.GetCurrentTime().ToString()));
            }
            else {
                _log.Debug("SCTP: sending COOKIE_ECHO and moving into the COOKIE_ECHOED state.");
            }
            // The COOKIE ECHO is queued before any ERROR is stored; BuildSctpPacket bundles the
            // two when they fit together.
            _SendControlChunkQueue.Enqueue(cookieChunk);
            var unrecognizedParameters = incomingINITACKChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender;
            if (unrecognizedParameters != null && unrecognizedParameters.Length > 0) {
                TlvParameter[] err = unrecognizedParameters;
                UnrecognizedParameters unrecognizedParametersError = new UnrecognizedParameters(err);
                ErrorCause[] arrErr = new ErrorCause[] {unrecognizedParametersError};
                ErrorChunk errorChunk = new ErrorChunk(arrErr);
                _ErrorToCombineWithCookieEcho = errorChunk; //to be combined with COOKIE_ECHO
            }
            _Scheduler.Trigger(_OutgoingQueueScheduledItem);
        }
        /// <summary>
        /// Responds to INIT with an INIT_ACK.
        /// </summary>
        /// <param name="incomingINITChunk">Incoming INIT chunk.</param>
        private void RespondWithINIT_ACK(InitChunk incomingINITChunk) {
            // A new random tag from 1 to uint.MaxValue is drawn only when never opened. In
            // CookieWait or CookieEchoed the tag chosen by Initiate is reused, so repeated INIT
            // ACKs carry the same tag.
            long myVerificationTag = 0;
            if (_InnerState == TcbState.ClosedNeverOpened) {
                myVerificationTag = Math.Max(1, (long)(uint.MaxValue * LockedRandomizer.NextDouble()));
            }
            else { // reuse the last verification tag so that all responses match
                myVerificationTag = _TCB.MyVerificationTag;
            }
            var peerIntiateVericationTag = incomingINITChunk.InitiateTag;

            if (_log.IsVerboseEnabled) {
                _log.Verbose(string.Format("Local inititate/verification tag is set to {0}; remote initiate/verification tag is set to {1}.", myVerificationTag.ToString(), peerIntiateVericationTag.ToString()));
            }
            long peerReceiverWindowCreditAvailable = incomingINITChunk.AdvertisedReceiverWindowCredit;
            // The outbound stream count offered is the smaller of ours and the peer's inbound
            // count; zero closes the association.
            int clientInboundStreams = incomingINITChunk.NumberOfInboundStreams;
            int clientOutboundStreams = _TCB.OutboundStreams.Count;
            if (clientInboundStreams < clientOutboundStreams) {
                clientOutboundStreams = clientInboundStreams;
            }
            if (clientOutboundStreams == 0) {
                string message = "SCTP: The number of outbound channels must be a positive value.";
                _log.Error(message);
                CloseOnFailure(new Exception("SCTP: The number of outbound channels must be a positive value."));
                return;
            }
            long peerInitialTsn = incomingINITChunk.InitialTsn;
            // optional parameters extract
            bool isPartialReliabilityNegotiated = false;
            if (incomingINITChunk.AuthenticatedChunksParameters != null &&
                incomingINITChunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint == true) {
                _log.Debug("Remote party supports optional SCTP authenticated chunks feature, which is not yet supported by this party. Authenticated chunks feature will be disabled in this association");
            }
            if (incomingINITChunk.PartialReliabilityParameters != null &&
                incomingINITChunk.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint) {
                // remote side supports partial reliability
                if (LocalSupportsPartialReliabilityExtension) {
                    _log.Debug("SCTP partial reliability has been negotiated for data stream.");
                    isPartialReliabilityNegotiated = true;
                }
                else {
                    _log.Debug("Remote party supports optional SCTP partial reliability feature, support for which is currently disabled for the local party. Partial reliability extension support is currently in beta and maybe enabled via DataStream.SupportsSctpPartialReliabilityExtension. Partial reliability feature will be disabled in this association");
                }
            }
            if (incomingINITChunk.DynamicAddressReconfigurationParameters != null &&
                incomingINITChunk.DynamicAddressReconfigurationParameters.DynamicAddressReconfigurationSupportedByThisEndpoint) {
                _log.Debug("Remote party supports optional SCTP address reconfiguration feature, which is not yet supported by this party. Address reconfiguration feature will be disabled in this association");
            }

            // unrecognized parameters to report back in the INIT_ACK
            UnrecognizedParameterChunkParameter unrecognizedParametersChunkParameter = null;
            if (incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender != null &&
                incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender.Length != 0) {
                TlvParameter[] err = incomingINITChunk.UnrecognizedParametersThatNeedToBeReportedBackToSender;
                unrecognizedParametersChunkParameter = new UnrecognizedParameterChunkParameter(err);
            }

            // save all results in temporary tcb to be used by cookie later
            var newTCB = new TransmissionControlBlock(myVerificationTag, peerIntiateVericationTag, peerReceiverWindowCreditAvailable,
                                                        DataChunk.DecrementTSN(peerInitialTsn), clientOutboundStreams, _TCB.SecretKeyForCookie);
            // Local state is not changed here. The negotiated values live only in a temporary TCB
            // serialized into the cookie, which the peer must echo back for RespondWithCOOKIE_ACK
            // to import.
            if (isPartialReliabilityNegotiated) {
                newTCB.PartialReliabilitySupport =
                    new PartialReliabilitySupportParameters(true) {
                        PartialReliabilityUsedInThisAssociation = true
                    };
            }

            StateCookie newCookie = newTCB.GetNewCookie();
            if (newCookie == null) {
                string message = "SCTP: could not prepare cookie. Shutting down.";
                _log.Error(message);
                CloseOnFailure(new Exception(message));
                return;
            }
            StateCookieChunkParameter stateCookieChunkParameter = new StateCookieChunkParameter(newCookie);
            // build the response
            InitAckChunk chunk = new InitAckChunk(myVerificationTag, _TCB.AdvertisedReceiverWindowCredit, clientOutboundStreams,
                                                    _TCB.InboundStreams.Count, myVerificationTag, stateCookieChunkParameter, null,
                                                    unrecognizedParametersChunkParameter);
            // The INIT ACK advertises the local partial reliability settings object, not the
            // negotiated result.
            chunk.PartialReliabilityParameters = _TCB.PartialReliabilitySupport;
            _SendControlChunkQueue.Enqueue(chunk);
            var status = "CLOSED";
            if (_InnerState == TcbState.CookieWait) {
                status = "COOKIE_WAIT";
            }
            else if (_InnerState == TcbState.CookieEchoed) {
                status = "COOKIE_ECHOED";
            }
            if (_log.IsVerboseEnabled) {
                _log.Verbose(string.Format("SCTP: Responding with INIT_ACK at {0}. Remaining in {1} state.", Scheduler.GetCurrentTime().ToString(), status));
            }
            else {
                _log.Debug(string.Format("SCTP: Responding with INIT_ACK. Remaining in {0} state.", status));
            }
            _Scheduler.Trigger(_OutgoingQueueScheduledItem);
        }

        /// <summary>
        /// Initiates the association by sending INIT.
        /// </summary>
        private void Initiate() {
            // Runs only from Closed, Failed or ClosedNeverOpened. The initial TSN is set equal to
            // the random verification tag.
            if (_InnerState == TcbState.Closed || _InnerState == TcbState.Failed || _InnerState == TcbState.ClosedNeverOpened) {
                _TCB.MyVerificationTag = Math.Max(1, (long)(uint.MaxValue * LockedRandomizer.NextDouble()));
                _TCB.NextTsnToSend = _TCB.MyVerificationTag;
                InitChunk CreatedInitChunk = new InitChunk(_TCB.MyVerificationTag, _TCB.AdvertisedReceiverWindowCredit, _TCB.OutboundStreams.Count,
                                                     _TCB.InboundStreams.Count, _TCB.NextTsnToSend, _TCB.PartialReliabilitySupport,
                                                    _TCB.AuthenticatedChunksSupport, _TCB.DynamicAddressReconfigurationSupport, null, null);
                _InnerState = TcbState.CookieWait;
                ResendArgs resendArgs = new ResendArgs(TcbState.CookieWait);
                resendArgs.Type = ChunkType.Initiation;
                // Stored as _InitiationControlChunkScheduledItem so shutdown can cancel it.
                // ResendPacket resends the INIT packet while the state stays CookieWait, and
                // InitializationFailure closes the association if it is still CookieWait at
                // timeout.
                ScheduledItem initScheduledItem = new ScheduledItem(ResendPacket, 200, 200, 10000, ScheduledItem.Unset);
                initScheduledItem.TimeoutCallback = InitializationFailure;
                initScheduledItem.State = resendArgs;
                _InitiationControlChunkScheduledItem = initScheduledItem;
                CreatedInitChunk.ResendScheduledItem = initScheduledItem;
                _SendControlChunkQueue.Enqueue(CreatedInitChunk);
                if (_log.IsVerboseEnabled) {
                    _log.Verbose(string.Format("SCTP: sending INIT at {0} and moving into the COOKIE_WAIT state. My verification tag = Next TSN to send: {1}.", Scheduler.GetCurrentTime().ToString(), _TCB.NextTsnToSend.ToString()));
                }
                else {
                    _log.Debug("SCTP: sending INIT and moving into the COOKIE_WAIT state.");
                }
                _Scheduler.Trigger(_OutgoingQueueScheduledItem);
            }
        }

        /// <summary>
        /// Called when a control chunk was not answered in time.
        /// </summary>
        /// <param name="item">Scheduled Item with payload helping determine whether we actually failed to transition</param>
        private void InitializationFailure(ScheduledItem item) {
            // Compares the state recorded for the resend item with the current one; a handshake
            // that has moved on is left alone.
            var args = (ResendArgs)item.State;
            var targetState = args.State;
            lock (_StateLock) {
                if (targetState == _InnerState) {
                    string msg = "";
                    if (_log.IsVerboseEnabled) {
                        msg = string.Format("SCTP has not received valid response to a control chunk of type {0} within expected time period at {1}.", args.Type.ToString(), Scheduler.GetCurrentTime().ToString());
                    }
                    else {
                        msg = string.Format("SCTP has not received valid response to a control chunk of type {0} within expected time period.", args.Type.ToString());
                    }
                    _log.Verbose(msg);
                    CloseOnFailure(new Exception(msg));
                }
            }
        }

        /// <summary>
        /// Resends the packet holding a control chunk while the state is unchanged.
        /// </summary>
        /// <param name="item">Scheduled Item that contains the resend arguments</param>
        private void ResendPacket(ScheduledItem item) {
            // Resends the stored packet bytes while the state still matches the target; once the
            // handshake has moved on, the item removes itself from the scheduler.
            var args = (ResendArgs)item.State;
            TcbState targetState = args.State;
            var buffer = args.PacketBytes;

            lock (_StateLock) {
                if (targetState == _InnerState) {
                    if (_log.IsVerboseEnabled) {
                        _log.Verbose(string.Format("SCTP is retransmitting a control chunk {0} at {1}.", args.Type.ToString(), Scheduler.GetCurrentTime().ToString()));
                    }
                    Dispatch(buffer);
                    return;
                }
                else {
                    _Scheduler.Remove(item);
                }
            }
        }

        #endregion

        /// <summary>
        /// Static logger shared by all instances.
        /// </summary>
        private static ILog _log = Log.GetLogger(typeof(Transport));
    }
}
