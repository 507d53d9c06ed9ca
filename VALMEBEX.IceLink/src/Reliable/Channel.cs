/*
 * Runs one reliable data channel on a shared SCTP transport. It performs the open handshake by
 * sending or answering DCEP open and ack control messages, holds outgoing data until the handshake
 * starts, and tags each payload with a numeric payload protocol identifier that tells text, binary
 * and their empty forms apart. Sends go through a lazily created dispatch queue whose callback
 * calls DoSendBytes, updates the counters and moves the channel to Failed on error. Incoming SCTP
 * messages enter through ReceiveSctpMessage, which either decodes data and raises receive events
 * or passes control messages to RespondToOpenRequest and ProcessChannelOpenAck. State, the
 * outgoing buffer and the handshake all change under a lock object supplied by the creator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using VALMEBEX.IceLink.Sctp;
using VALMEBEX.IceLink.Reliable.Rtc;

namespace VALMEBEX.IceLink.Reliable
{
    /// <summary>
    /// Priority values for the open request; DcepDataChannelOpen writes Normal.
    /// </summary>
    internal class ChannelPriority
    {
        public const short BelowNormal = 128;
        public const short Normal = 256;
        public const short High = 512;
        public const short ExtraHigh = 1024;
    }

    internal class Channel
    {
        /// <summary>
        /// Stream id marker meaning no SCTP stream is assigned yet; channels start with it, and
        /// buffered messages built while it is set get their StreamId rewritten when the buffer is
        /// flushed.
        /// </summary>
        public static int Unset = -1;

        public int InnerTransportStreamId { get; internal set; }
        public string Label{ get; private set; }
        public bool Ordered{ get; internal set; }
        public string SubProtocol{ get; internal set; }
        /// <summary>
        /// Derived only from Ordered, so partial-reliability types from an open request collapse to
        /// Reliable or ReliableUnordered here.
        /// </summary>
        internal ChannelType Type
        {
            get{
                if(this.Ordered)
                {
                    return ChannelType.Reliable;
                }
                return ChannelType.ReliableUnordered;
            }
        }
        /// <summary>
        /// Assigned by the owning transport when it registers the channel; a null or closed
        /// transport makes Open fail.
        /// </summary>
        public Sctp.Transport InnerTransport { get; set; }

        /// <summary>
        /// Shared with the creator, and the Reliable transport passes its own lock to channels it
        /// creates, so channel state and the transport's maps change under one monitor. C# locks
        /// are reentrant, so the State setter can lock again inside Open and the other locked
        /// methods.
        /// </summary>
        private object _Lock;
        private ChannelState _State = ChannelState.New;
        private AtomicLong _BytesSent = new AtomicLong();
        private AtomicLong _MessagesSent = new AtomicLong();
        private AtomicLong _BytesReceived = new AtomicLong();
        private AtomicLong _MessagesReceived = new AtomicLong();
        /// <summary>
        /// Messages sent while the channel is still New wait here; Open or RespondToOpenRequest
        /// sends them after the control message and then clears the list.
        /// </summary>
        private List<Message>  _OutgoingBuffer = new List<Message>();

        /// <summary>
        /// Created on first send by SetupDispatchQueue; _DispatchQueueLock guards only that
        /// creation.
        /// </summary>
        private DispatchQueue<SendMessageArgs> _DispatchQueue;
        private readonly object _DispatchQueueLock = new object();

        public Channel(
           string label,
           bool ordered,
           string subprotocol,
           object lockObj)
        {
            this.Label = label;
            this.Ordered = ordered;
            this.SubProtocol = subprotocol;
            this.InnerTransportStreamId = Channel.Unset;
            this._Lock = lockObj;
        }

        public Error Error { get; private set; }

        public ChannelState State
        {
           get
           {
               return this._State;
           }
           // Assigning the current value raises nothing; a real change raises OnStateChange while
           // _Lock is still held, so handlers run inside the lock.
           private set
           {
               lock (this._Lock)
               {
                    if (value != this.State)
                    {
                        this._State = value;
                        this.RaiseStateChange();
                    }
               }
           }
        }

        private void RaiseStateChange()
        {
            Action1<Channel> handler = this.OnStateChange;
            if (handler != null) handler(this);
        }

        public event Action1<Channel> OnStateChange;

        /// <summary>
        /// Starts the handshake from New only: it sends an ordered DCEP open request, then any
        /// buffered messages, and leaves the channel in Opening until ProcessChannelOpenAck sees
        /// the remote ack. A send error, an exception, or a missing or closed inner transport sets
        /// Error and moves the channel to Failed.
        /// </summary>
        public void Open()
        {
            Log.Debug(string.Format("Reliable Data: requesting to open channel {0}.", this.InnerTransportStreamId.ToString()));
            lock (this._Lock)
            {
                if(this.State != ChannelState.New)
                {
                    Log.Error("Reliable Data: Attempting to open a channel that is not new.");
                    return;
                }
                // Opening is set before anything is sent, so once the lock is released new sends
                // skip the buffer and go out directly, forced ordered.
                this.State = ChannelState.Opening;

                Sctp.Transport innerTransport = this.InnerTransport;
                DcepDataChannelOpen msg = new DcepDataChannelOpen(this.Ordered ? ChannelType.Reliable : ChannelType.ReliableUnordered, this.Label, this.SubProtocol);

                if (innerTransport != null && !innerTransport.IsClosed)
                {
                    Message openMsg = new Message(DataBuffer.Wrap(msg.GetBytes()), this.InnerTransportStreamId) { Unordered = false, PayloadType = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcDcep) };

                    try
                    {
                        // The first send error in this sequence is kept, so a later successful
                        // send does not hide an earlier failure.
                        Error innerTransportError = innerTransport.SendData(openMsg);
                        foreach (Message msgToSend in this._OutgoingBuffer)
                        {
                            // Buffered messages may have been built while the stream id was still
                            // Unset, so each one is stamped with the current id before sending.
                            msgToSend.StreamId = this.InnerTransportStreamId;
                            Error sendError = innerTransport.SendData(msgToSend);
                            if (innerTransportError == null)
                            {
                                innerTransportError = sendError;
                            }
                        }
                        // The buffer is cleared even if a send failed, so no buffered message is
                        // retried.
                        this._OutgoingBuffer.Clear();

                        if(innerTransportError != null)
                        {
                            this.Error = innerTransportError;
                            this.State = ChannelState.Failed;
                        }
                    }
                    catch(Exception e)
                    {
                        this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, e);
                        this.State = ChannelState.Failed;
                    }

                    return;
                }
                string errorInner = "Reliable Data: Inner Sctp transport is either not initialized or is closed";
                this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, new Exception(errorInner));
                this.State = ChannelState.Failed;
            }
        }

        /// <summary>
        /// Answers a remote open request. It takes ordering, label and subprotocol from the
        /// request, sends an ordered DCEP ack, flushes buffered messages, and moves New to Opening
        /// to Open, so listeners see both changes. It returns false and sets Failed when the
        /// channel is not New, the transport is null, or any send fails or throws; an unknown
        /// channel type throws instead, and ReceiveSctpMessage catches that.
        /// </summary>
        internal bool RespondToOpenRequest(DcepDataChannelOpen channelOpenRequest)
        {
            lock (this._Lock)
            {
                if (this.State != ChannelState.New)
                {
                    Log.Error(string.Format("Reliable Data: Received channel open request on channel {0}, which is not in the New state. Check channel ownership convention.", this.InnerTransportStreamId.ToString()));
                    this.State = ChannelState.Failed;
                    return false;
                }
                // Only the ordered flag survives from the type; each partial-reliability variant
                // is handled like the fully reliable type with the same ordering.
                switch (channelOpenRequest.ChannelType)
                {
                    case ChannelType.Reliable:
                    case ChannelType.PartialReliableREXMIT:
                    case ChannelType.PartialReliableTimed:
                        this.Ordered = true;
                        break;
                    case ChannelType.ReliableUnordered:
                    case ChannelType.PartialReliableREXMITUnordered:
                    case ChannelType.PartialReliableTimedUnordered:
                        this.Ordered = false;
                        break;
                    default:
                        throw new Exception(string.Format("Reliable Data: received open request for a channel of an unknown type {0}", channelOpenRequest.ChannelType.ToString()));
                }
                this.SubProtocol = channelOpenRequest.SubProtocol;
                this.Label = channelOpenRequest.Label;
                Log.Debug(string.Format("Reliable Data: opening channel {0} on request.", this.InnerTransportStreamId.ToString()));

                Sctp.Transport innerTransport = this.InnerTransport;
                DcepDataChannelAck ack = new DcepDataChannelAck();

                if (innerTransport != null)
                {
                    Message ackMsg = new Message(DataBuffer.Wrap(ack.GetBytes()), this.InnerTransportStreamId) { Unordered = false, PayloadType = Channel.GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcDcep) };
                    try
                    {
                        Error innerTransportError = innerTransport.SendData(ackMsg);

                        if(innerTransportError != null)
                        {
                            // A failed ack send marks the channel Failed and stops here, so
                            // buffered messages are not sent and the channel does not open.
                            this.Error = innerTransportError;
                            this.State = ChannelState.Failed;
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, e);
                        this.State = ChannelState.Failed;
                        return false;
                    }

                    // Unlike Open, the first failed buffered send stops the flush, leaves the
                    // remaining messages in the buffer and marks the channel Failed.
                    foreach (Message msgToSend in this._OutgoingBuffer)
                    {
                        try
                        {
                            msgToSend.StreamId = this.InnerTransportStreamId;

                            Error sendError = innerTransport.SendData(msgToSend);
                            if(sendError != null)
                            {
                                this.Error = sendError;
                                this.State = ChannelState.Failed;
                                return false;
                            }
                        }
                        catch(Exception e)
                        {
                            this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, e);
                            this.State = ChannelState.Failed;
                            return false;
                        }
                    }
                    this._OutgoingBuffer.Clear();

                    // Each assignment raises its own OnStateChange, so observers see the same New,
                    // Opening, Open sequence as for a locally opened channel; the transport reacts
                    // on Open.
                    this.State = ChannelState.Opening;
                    this.State = ChannelState.Open;
                    return true;
                }
                string error = "Reliable Data: Inner Sctp transport is not initialized.";
                Log.Error(error);
                this.Error = new Error(ErrorCode.ReliableDataChannelOpenError, new Exception(error));
                this.State = ChannelState.Failed;
                return false;
            }
        }   

        /// <summary>
        /// Completes a locally started handshake: only an Opening channel with a live inner
        /// transport becomes Open. In any other state the ack is logged and ignored; a missing or
        /// closed transport marks the channel Failed.
        /// </summary>
        private void ProcessChannelOpenAck(DcepDataChannelAck ack)
        {
            Sctp.Transport innerTransport = null;
            lock (this._Lock)
            {
                if (this.State != ChannelState.Opening)
                {
                    Log.Error(string.Format("Reliable Data: Received channel open acknowledgement on channel {0}, but this channel is not in the channel requested state.", this.InnerTransportStreamId.ToString()));
                    return;
                }
                innerTransport = this.InnerTransport;

                if (innerTransport == null || innerTransport.IsClosed)
                {
                    Log.Error(string.Format("Reliable Data: Inner Sctp transport is either not initialized or closed. Cannot process Channel Open Ack message on channel {0}.", this.InnerTransportStreamId.ToString()));
                    this.State = ChannelState.Failed;
                    return;
                }
                this._OutgoingBuffer.Clear();

                this.State = ChannelState.Open;

                Log.Debug(string.Format("Reliable Data: remote party confirmed opening channel {0}.", this.InnerTransportStreamId.ToString()));
            }
        }

        /// <summary>
        /// Goes to Closed through Closing and raises an event for each change. It checks no prior
        /// state and sends nothing to the remote side.
        /// </summary>
        public void Close()
        {
            lock (this._Lock)
            {
                this.State = ChannelState.Closing;
                this.State = ChannelState.Closed;
            }
        }

        /// <summary>
        /// Updated by the dispatch callback on sends and by ReceiveSctpMessage on receipt; an empty
        /// message counts as one byte because one placeholder byte travels in its place.
        /// </summary>
        public long BytesSent
        {
            get { return this._BytesSent.Value; }
        }

        public long MessagesSent
        {
            get { return this._MessagesSent.Value; }
        }

        public long BytesReceived
        {
            get { return this._BytesReceived.Value; }
        }

        public long MessagesReceived
        {
            get { return this._MessagesReceived.Value; }
        }

        /// <summary>
        /// Creates the queue once with a check, lock, check sequence, so concurrent first sends
        /// share one queue. Its callback sends through DoSendBytes. On success it adds the buffer
        /// length to BytesSent and counts one message; on error it stores Error, calls the sender's
        /// onFailure with the error's exception and marks the channel Failed.
        /// </summary>
        private void SetupDispatchQueue()
        {
            if (this._DispatchQueue == null)
            {
                lock (this._DispatchQueueLock)
                {
                    if (this._DispatchQueue == null)
                    {
                        this._DispatchQueue = new DispatchQueue<SendMessageArgs>((message) =>
                        {
                            Error error = this.DoSendBytes(message.Buffer, message.Ppi, message.OnSuccess, message.OnFailure);
                            if (error == null)
                            {
                                // A message buffered while New also counts as sent here, because
                                // DoSendBytes returns null after queuing it locally.
                                this._BytesSent.Add(message.Buffer.Length);
                                this._MessagesSent.Increment();
                                return;
                            }

                            this.Error = error;
                            Action1<Exception> onFailure = message.OnFailure;
                            if (onFailure != null) onFailure(error.Exception);
                            this.State = ChannelState.Failed;
                        });
                    }
                }
            }
        }

        public void SendBytes(DataBuffer buffer)
        {
            this.SendBytes(buffer, null, null);
        }

        /// <summary>
        /// A null or empty buffer is replaced by one zero byte under the empty-binary identifier,
        /// and the receiver rebuilds an empty buffer from that identifier. Example: sending an
        /// empty buffer puts 1 byte on the wire and adds 1 to BytesSent.
        /// </summary>
        public void SendBytes(DataBuffer buffer, Action0 onSuccess, Action1<Exception> onFailure)
        {
            long ppi;
            if(buffer == null || buffer.Length == 0)
            {
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcEmptyBinary);
                buffer = DataBuffer.Wrap(new byte[1]);
            }
            else
            {
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcBinary);
            }

            // The send is queued, not done inline, so this returns before any data is sent; errors
            // surface later through onFailure and the Failed state.
            this.SetupDispatchQueue();
            this._DispatchQueue.Enqueue(new SendMessageArgs(buffer, ppi, onSuccess, onFailure));
        }

        public void SendString(string message)
        {
            this.SendString(message, null, null);
        }

        /// <summary>
        /// Text is sent as UTF-8 under the string identifier; null or empty text becomes one zero
        /// byte under the empty-string identifier, which the receiver delivers as an empty string.
        /// </summary>
        public void SendString(string message, Action0 onSuccess, Action1<Exception> onFailure)
        {
            DataBuffer buffer;
            long ppi;
            if(message == null || message.Length == 0)
            {
                buffer = DataBuffer.Wrap(new byte[1]);
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcEmptyString);
            }
            else
            {
                buffer = DataBuffer.Wrap(Utf8.Encode(message));
                ppi = GetLongFromSctpPPI(SctpPayloadProtocolIdentifier.WebRtcString);
            }

            this.SetupDispatchQueue();
            this._DispatchQueue.Enqueue(new SendMessageArgs(buffer, ppi, onSuccess, onFailure));
        }

        /// <summary>
        /// Builds the SCTP message with the current stream id and ordering, then decides by state.
        /// New buffers it and reports success, Opening sends it forced ordered, Open sends it as
        /// configured, and any other state returns a send error without sending. Inner transport
        /// errors are returned as they are, and exceptions become a send error; the dispatch
        /// callback turns either one into Failed.
        /// </summary>
        private Error DoSendBytes(DataBuffer buffer, long ppi, Action0 onSuccess, Action1<Exception> onFailure)
        {
            Message message = new Message(buffer, this.InnerTransportStreamId) { Unordered = !this.Ordered, OnSuccess = onSuccess, OnFailure = onFailure, PayloadType = ppi };
            lock (this._Lock)
            {
                if (this.State == ChannelState.New)
                {
                    this._OutgoingBuffer.Add(message);
                    // Buffered messages are later flushed behind the ordered open request, so they
                    // are forced ordered too.
                    message.Unordered = false;
                    return null;
                }
                else if(this.State == ChannelState.Opening)
                {
                    // While the handshake is pending, data goes out ordered on the stream, so it
                    // is not delivered ahead of the open message.
                    message.Unordered = false;
                }
                else if (this.State != ChannelState.Open)
                {
                    string error = string.Format("Reliable Data: Attempting to send data on a channel in state {0}.", this.State.ToString());
                    Log.Error(string.Format(error));
                    return new Error(ErrorCode.ReliableDataChannelSendError, new Exception(error));
                }
            }
            // The send happens outside the lock, so a slow inner transport does not hold up state
            // changes.
            try
            {
                Sctp.Transport innerTransport = this.InnerTransport;
                if (innerTransport != null)
                {
                    Error innerTransportError = innerTransport.SendData(message);
                    if(innerTransportError != null)
                    {
                        return innerTransportError;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                string error = string.Format("Reliable Data: could not send data: {0}", e.Message);
                Log.Error(string.Format(error));
                return new Error(ErrorCode.ReliableDataChannelSendError, new Exception(error));
            }
        }

        public event Action1<Exception> OnError;

        public event Action1<DataBuffer> OnReceiveBinary;

        public event Action1<string> OnReceiveString;

        private void RaiseError(Exception exception)
        {
            Action1<Exception> handler = this.OnError;
            if (handler != null) handler(exception);
        }

        private void RaiseReceiveBinary(DataBuffer buffer)
        {
            Action1<DataBuffer> handler = this.OnReceiveBinary;
            if (handler != null) handler(buffer);
        }

        private void RaiseReceiveString(string msg)
        {
            Action1<string> handler = this.OnReceiveString;
            if (handler != null) handler(msg);
        }  

        /// <summary>
        /// Routes by payload identifier. Data identifiers are decoded and delivered in any channel
        /// state, while a DCEP message is handled as a handshake message only when the channel is
        /// not Open. Empty string and empty binary arrive as one placeholder byte, count as one
        /// received byte and are delivered as an empty value. Exceptions thrown while decoding or
        /// handling are logged and not rethrown.
        /// </summary>
        public void ReceiveSctpMessage(Message msg)
        {
            SctpPayloadProtocolIdentifier identifier = Channel.GetPpiFromLong(msg.PayloadType);
            try
            {
                if (this.State == ChannelState.Open || identifier != SctpPayloadProtocolIdentifier.WebRtcDcep)
                {
                    string decodedString = null;
                    DataBuffer decodedBinary = null;

                    if (identifier == SctpPayloadProtocolIdentifier.WebRtcEmptyString)
                    {
                        decodedString = string.Empty;
                        this._BytesReceived.Add(1);
                    }
                    else if (identifier == SctpPayloadProtocolIdentifier.WebRtcString)
                    {
                        decodedString = msg.Payload.ReadUtf8String(0);
                        this._BytesReceived.Add(msg.Payload.Length);
                    }
                    else if (identifier == SctpPayloadProtocolIdentifier.WebRtcEmptyBinary)
                    {
                        decodedBinary = DataBuffer.Wrap(new byte[0]);
                        this._BytesReceived.Add(1);
                    }
                    else if(identifier == SctpPayloadProtocolIdentifier.WebRtcBinary)
                    {
                        decodedBinary = msg.Payload;
                        this._BytesReceived.Add(msg.Payload.Length);
                    }
                    else if (identifier == SctpPayloadProtocolIdentifier.WebRtcDcep)
                    {
                        throw new Exception("Reliable Data: received a webrtc dcep message on an open channel. This scenario is not supported.");
                    }
                    else
                    {
                        throw new Exception("Reliable Data: received a reliable data message of an unknown type.");
                    }

                    this._MessagesReceived.Increment();
                    if(decodedString != null)
                    {
                        this.RaiseReceiveString(decodedString);
                    }
                    else if(decodedBinary != null)
                    {
                        this.RaiseReceiveBinary(decodedBinary);
                    }

                    return;
                }
                else if(identifier == SctpPayloadProtocolIdentifier.WebRtcDcep)
                {
                    // ParseBytes returns null for an unknown type byte or a malformed open
                    // request.
                    DcepMessage effectivePayload = DcepMessage.ParseBytes(msg.Payload);
                    if (effectivePayload == null)
                    {
                        throw new Exception("Reliable Data: received an invalid webrtc message");
                    }

                    if (effectivePayload.MessageType == DcepMessageType.DataChannelOpen)
                    {
                        try
                        {
                            // The return value is ignored; a failure shows up as the Failed state
                            // and Error.
                            this.RespondToOpenRequest((DcepDataChannelOpen)effectivePayload);
                        }
                        catch (Exception e)
                        {
                            Log.Error(string.Format("Reliable Data: could not process incoming channel open request: {0}", e.Message));
                        }
                    }
                    else if (effectivePayload.MessageType == DcepMessageType.DataChannelAck)
                    {
                        try
                        {
                            this.ProcessChannelOpenAck((DcepDataChannelAck)effectivePayload);
                        }
                        catch (Exception e)
                        {
                            Log.Error(string.Format("Reliable Data: could not process incoming channel open acknowledgement: {0}", e.Message));
                        }
                    }
                    else
                    {
                        throw new Exception("Reliable Data: received an invalid webrtc message.");
                    }

                    return;
                }
            }
            catch (Exception e)
            {
                Log.Error("Reliable Data: Could not process new data.", e);
            }
        }

        /// <summary>
        /// Maps the five known identifiers to their numeric wire values, and GetPpiFromLong maps
        /// those values back; for example WebRtcDcep gives 50 and 50 gives WebRtcDcep. Both throw
        /// for anything else.
        /// </summary>
        internal static long GetLongFromSctpPPI(SctpPayloadProtocolIdentifier ppi)
        {
            if(ppi == SctpPayloadProtocolIdentifier.WebRtcBinary)
            {
                return 53;
            }
            if(ppi == SctpPayloadProtocolIdentifier.WebRtcDcep)
            {
                return 50;
            }
            if(ppi == SctpPayloadProtocolIdentifier.WebRtcEmptyBinary)
            {
                return 57;
            }
            if(ppi == SctpPayloadProtocolIdentifier.WebRtcEmptyString)
            {
                    return 56;
            }
            if(ppi == SctpPayloadProtocolIdentifier.WebRtcString)
            {
                return 51;
            }

            throw new Exception("Reliable Data: Unknown SCTP WebRTC ppi");
        }

        internal static SctpPayloadProtocolIdentifier GetPpiFromLong(long value)
        {
            if (value == 53)
            {
                return SctpPayloadProtocolIdentifier.WebRtcBinary;
            }
            if (value == 50)
            {
                return SctpPayloadProtocolIdentifier.WebRtcDcep;
            }
            if (value == 57)
            {
                return SctpPayloadProtocolIdentifier.WebRtcEmptyBinary;
            }
            if (value == 56)
            {
                return SctpPayloadProtocolIdentifier.WebRtcEmptyString;
            }
            if (value == 51)
            {
                return SctpPayloadProtocolIdentifier.WebRtcString;
            }

            throw new Exception("Reliable Data: Unknown SCTP WebRTC ppi");
        }
    }
}
