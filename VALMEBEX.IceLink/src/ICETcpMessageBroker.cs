/*
 * Sends STUN requests, STUN responses and raw data over one TCP or virtual TCP socket, and
 * dispatches whatever arrives on it. When a TURN relay is given, outgoing bytes are wrapped in a
 * Send indication addressed to the relay, and incoming Data indications are unwrapped. Each
 * outgoing request is stored under its Base64 transaction ID in PendingTransactions. An incoming
 * message with that ID validates and finishes the request; an unmatched binding request goes to
 * OnSTUNRequest, and bytes that do not yield a STUN message go to OnData. StartListening starts a
 * receive loop in which each completed receive issues the next one until the socket closes. The
 * owner must set all five On callbacks first, because they are invoked without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    internal class ICETcpMessageBroker : ICEMessageBroker
    {
        /// <summary>
        /// Keys are Base64 strings because byte arrays compare by reference. Sending again with the
        /// same ID replaces the earlier entry. All access goes through TransactionsLock.
        /// </summary>
        private Dictionary<string, ICESendRequestArgs> PendingTransactions = new Dictionary<string, ICESendRequestArgs>();
        private object TransactionsLock = new object();
        /// <summary>
        /// Guards only the Listening flag.
        /// </summary>
        private object ListeningLock = new object();

        /// <summary>
        /// Created once in the constructor and reused by the single ListenArgs for every receive.
        /// </summary>
        private SingleAction<TcpReceiveSuccessArgs> ListenReceiveSuccessEvent;
        private SingleAction<TcpReceiveFailureArgs> ListenReceiveFailureEvent;
        private SingleAction<TcpReceiveCompleteArgs> ListenReceiveCompleteEvent;
        /// <summary>
        /// Set once and never cleared, so a broker runs at most one receive loop.
        /// </summary>
        private bool Listening;
        private TcpReceiveArgs ListenArgs;

        public ICETcpMessageBroker(TcpSocket socket, VirtualTcpSocket virtualSocket, StreamProtocol protocol)
        {
            // Either socket is enough. When both are given, Socket is used for all I/O and
            // VirtualSocket only affects IsClosed.
            if (socket == null && virtualSocket == null)
            {
                throw new Exception("socket cannot be null.");
            }
            this.Protocol = protocol;
            this.Socket = socket;
            this.VirtualSocket = virtualSocket;

            this.ListenReceiveSuccessEvent = new SingleAction<TcpReceiveSuccessArgs>(this.ListenReceiveSuccess);
            this.ListenReceiveFailureEvent = new SingleAction<TcpReceiveFailureArgs>(this.ListenReceiveFailure);
            this.ListenReceiveCompleteEvent = new SingleAction<TcpReceiveCompleteArgs>(this.ListenReceiveComplete);
        }

        internal StreamProtocol Protocol { get; private set; }

        internal SingleAction<ICESendRequestArgs> OnSendRequest { get; set; }
        internal SingleAction<ICESendResponseArgs> OnSendResponse { get; set; }
        internal Action3<STUNMessage, TransportAddress, bool> OnSTUNRequest { get; set; }
        internal Action3<STUNMessage, TransportAddress, bool> OnSTUNResponse { get; set; }
        internal Action3<byte[], TransportAddress, bool> OnData { get; set; }

        public VirtualTcpSocket VirtualSocket { get; private set; }

        public TcpSocket Socket { get; private set; }

        public bool IsClosed
        {
            get
            {
                // Closed if either present socket reports closed.
                return (Socket != null && Socket.IsClosed) || (VirtualSocket != null && VirtualSocket.IsClosed);
            }
        }

        ///////////////
        // Send
        ///////////////
        public void SendRequest(ICESendRequestArgs sendRequestArgs)
        {
            if (sendRequestArgs == null)
            {
                throw new Exception("sendRequestArgs cannot be null.");
            }
            // OnBeforeSend may cancel the send; in that case nothing is stored and no failure or
            // complete callback is raised.
            bool proceed = this.RaiseSendRequestBeforeSend(sendRequestArgs);
            if (proceed)
            {
                try
                {
                    // On a closed socket, failure and complete are raised synchronously and the
                    // request is never stored.
                    if (this.IsClosed)
                    {
                        Exception socketClosedException = new Exception("Socket closed.");
                        this.RaiseSendRequestFailure(sendRequestArgs, new Exception(string.Format("Could not send request. {0}", socketClosedException.Message), socketClosedException), false);
                        this.RaiseSendRequestComplete(sendRequestArgs);
                    }
                    else
                    {
                        // The entry is stored before the bytes go out, so a reply that arrives
                        // quickly can already be matched by the receive handler.
                        string transactionId = Convert.ToBase64String(sendRequestArgs.Request.TransactionId);
                        lock (this.TransactionsLock)
                        {
                            this.PendingTransactions[transactionId] = sendRequestArgs;
                        }
                        byte[] buffer = sendRequestArgs.Request.GetBytes();
                        TransportAddress remoteAddress = sendRequestArgs.Address;
                        byte[] newBuffer;
                        TransportAddress newAddress;
                        // With a TurnRelay the request is wrapped in a Send indication; without
                        // one the bytes go out unchanged.
                        this.PreProcess(buffer, remoteAddress, sendRequestArgs.TurnRelay, out newBuffer, out newAddress);
                        if (this.Socket != null)
                        {
                            // A successful send only tells the owner the bytes left. The request's
                            // success and complete come later, from the receive path, when a reply
                            // with the same transaction ID arrives.
                            this.Socket.SendAsync(new TcpSendArgs(newBuffer, sendRequestArgs)
                            {
                                OnSuccess = new SingleAction<TcpSendSuccessArgs>(this.SendRequestSuccess),
                                OnFailure = new SingleAction<TcpSendFailureArgs>(this.SendRequestFailure)
                            });
                        }
                        else
                        {
                            this.VirtualSocket.SendAsync(new TcpSendArgs(newBuffer, sendRequestArgs)
                            {
                                OnSuccess = new SingleAction<TcpSendSuccessArgs>(this.SendRequestSuccess),
                                OnFailure = new SingleAction<TcpSendFailureArgs>(this.SendRequestFailure)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.RaiseSendRequestFailure(sendRequestArgs, new Exception(string.Format("Could not send request. {0}", ex.Message), ex), false);
                    this.RaiseSendRequestComplete(sendRequestArgs);
                }
            }
        }
        private void SendRequestSuccess(TcpSendSuccessArgs e)
        {
            ICESendRequestArgs sendRequestArgs = (ICESendRequestArgs)((TcpOutputArgs)e).State;
            // Does not raise the request's own success or complete, because those wait for the
            // reply.
            this.OnSendRequest(sendRequestArgs);
        }
        private void SendRequestFailure(TcpSendFailureArgs e)
        {
            ICESendRequestArgs sendRequestArgs = (ICESendRequestArgs)((TcpOutputArgs)e).State;
            System.Exception ex = e.Exception;

            // If the socket has closed, the socket's exception is replaced by a plain "Socket
            // closed." one.
            if (IsClosed)
            {
                ex = new Exception("Socket closed.");
            }
            this.RaiseSendRequestFailure(sendRequestArgs, new Exception(string.Format("Could not send request. {0}", ex.Message), ex), false);
            this.RaiseSendRequestComplete(sendRequestArgs);
        }

        /// <summary>
        /// Responses have no before-send hook and are not stored; they complete as soon as the send
        /// finishes.
        /// </summary>
        public void SendResponse(ICESendResponseArgs sendResponseArgs)
        {
            if (sendResponseArgs == null)
            {
                throw new Exception("sendResponseArgs cannot be null.");
            }
            try
            {
                if (this.IsClosed)
                {
                    Exception socketClosedException = new Exception("Socket closed.");
                    this.RaiseSendResponseFailure(sendResponseArgs, new Exception(string.Format("Could not send response. {0}", socketClosedException.Message), socketClosedException));
                    this.RaiseSendResponseComplete(sendResponseArgs);
                }
                else
                {
                    byte[] buffer = sendResponseArgs.Response.GetBytes();
                    TransportAddress remoteAddress = sendResponseArgs.Address;
                    byte[] newBuffer;
                    TransportAddress newAddress;
                    this.PreProcess(buffer, remoteAddress, sendResponseArgs.TurnRelay, out newBuffer, out newAddress);
                    if (this.Socket != null)
                    {
                        this.Socket.SendAsync(new TcpSendArgs(newBuffer, sendResponseArgs)
                        {
                            OnSuccess = new SingleAction<TcpSendSuccessArgs>(this.SendResponseSuccess),
                            OnFailure = new SingleAction<TcpSendFailureArgs>(this.SendResponseFailure)
                        });
                    }
                    else
                    {
                        this.VirtualSocket.SendAsync(new TcpSendArgs(newBuffer, sendResponseArgs)
                        {
                            OnSuccess = new SingleAction<TcpSendSuccessArgs>(this.SendResponseSuccess),
                            OnFailure = new SingleAction<TcpSendFailureArgs>(this.SendResponseFailure)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                this.RaiseSendResponseFailure(sendResponseArgs, new Exception(string.Format("Could not send response. {0}", ex.Message), ex));
                this.RaiseSendResponseComplete(sendResponseArgs);
            }
        }
        private void SendResponseSuccess(TcpSendSuccessArgs e)
        {
            ICESendResponseArgs sendResponseArgs = (ICESendResponseArgs)((TcpOutputArgs)e).State;
            // The owner is notified first, then the response's success callback runs, then its
            // complete callback.
            this.OnSendResponse(sendResponseArgs);
            this.RaiseSendResponseSuccess(sendResponseArgs);
            this.RaiseSendResponseComplete(sendResponseArgs);
        }
        private void SendResponseFailure(TcpSendFailureArgs e)
        {
            ICESendResponseArgs sendResponseArgs = (ICESendResponseArgs)((TcpOutputArgs)e).State;
            System.Exception ex = e.Exception;

            if (IsClosed)
            {
                ex = new Exception("Socket closed.");
            }
            this.RaiseSendResponseFailure(sendResponseArgs, new Exception(string.Format("Could not end sending response. {0}", ex.Message), ex));
            this.RaiseSendResponseComplete(sendResponseArgs);
        }

        /// <summary>
        /// With a relay, the original bytes go into the Data attribute of a new Send indication.
        /// Its XOR-peer-address holds the real destination, XORed with the indication's own
        /// transaction ID, and newAddress becomes the relay. Without a relay, both values pass
        /// through unchanged.
        /// </summary>
        private void PreProcess(byte[] buffer, TransportAddress address, TransportAddress relay, out byte[] newBuffer, out TransportAddress newAddress)
        {
            if (relay != null)
            {
                STUNSendIndication request = new STUNSendIndication();
                request.SetXorPeerAddress(new STUNXorPeerAddressAttribute(address.IPAddress, address.Port, request.TransactionId));
                request.SetData(new STUNDataAttribute(buffer));
                newBuffer = request.GetBytes();
                newAddress = relay;
            }
            else
            {
                newBuffer = buffer;
                newAddress = address;
            }
        }

        /// <summary>
        /// Returns the parsed STUN message, or null when ParseBytes throws. For a Data indication,
        /// the payload and XOR-peer address replace the buffer and sender, relayed becomes true,
        /// and the parsed payload is returned. Otherwise the inputs pass through and relayed is
        /// false.
        /// </summary>
        private STUNMessage PostProcess(byte[] buffer, TransportAddress address, out byte[] newBuffer, out TransportAddress newAddress, out bool relayed)
        {
            STUNMessage stunResponse = null;
            try
            {
                // stunResponse is assigned before the type check, so any message that parses
                // without error comes back even when it is not a Data indication.
                stunResponse = STUNMessage.ParseBytes(buffer);
                if (stunResponse is STUNDataIndication)
                {
                    STUNDataAttribute dataAttribute = stunResponse.GetData();
                    STUNXorPeerAddressAttribute peerAddressAttribute = stunResponse.GetXorPeerAddress();

                    newBuffer = dataAttribute.Data;
                    newAddress = new TransportAddress(peerAddressAttribute.IPAddress, peerAddressAttribute.Port);
                    relayed = true;

                    stunResponse = STUNMessage.ParseBytes(newBuffer);

                    return stunResponse;
                }
            }
            catch
            {
            }

            newBuffer = buffer;
            newAddress = address;
            relayed = false;

            return stunResponse;
        }

        ///////////////
        // Receive
        ///////////////
        public void StartListening()
        {
            // The lock covers only the check and set; DoListen runs outside it.
            lock (this.ListeningLock)
            {
                if (this.Listening)
                {
                    return;
                }
                this.Listening = true;
            }
            this.DoListen();
        }
        private void DoListen()
        {
            // Once the socket is closed, no further receive is issued and the loop ends.
            if (!this.IsClosed)
            {
                this.Listen();
            }
        }
        private void Listen()
        {
            try
            {
                // Built on the first pass and reused afterwards.
                if (this.ListenArgs == null)
                {
                    this.ListenArgs = new TcpReceiveArgs(null)
                    {
                        OnSuccess = this.ListenReceiveSuccessEvent,
                        OnFailure = this.ListenReceiveFailureEvent,
                        OnComplete = this.ListenReceiveCompleteEvent
                    };
                }
                if (this.Socket != null)
                {
                    this.Socket.ReceiveAsync(this.ListenArgs);
                }
                else
                {
                    this.VirtualSocket.ReceiveAsync(this.ListenArgs);
                }
            }
            catch (Exception ex)
            {
                // A receive that cannot start closes the socket. With no receive pending, the loop
                // stops.
                if (Log.IsDebugEnabled) Log.Debug(string.Format("Could not receive on socket. {0}", ex.Message));
                if (this.Socket != null)
                {
                    this.Socket.Close();
                }
                else
                {
                    this.VirtualSocket.Close();
                }
            }
        }
        private void ListenReceiveSuccess(TcpReceiveSuccessArgs e)
        {
            bool relayed = false;
            byte[] finalBuffer = e.Buffer;
            // The default sender is the connected socket's remote endpoint; PostProcess replaces
            // it with the peer address when a Data indication is unwrapped.
            TransportAddress finalAddress = new TransportAddress((this.Socket != null) ? this.Socket.RemoteIPAddress : this.VirtualSocket.RemoteIPAddress, (this.Socket != null) ? this.Socket.RemotePort : this.VirtualSocket.RemotePort);
            STUNMessage stunResponse = this.PostProcess(e.Buffer, finalAddress, out finalBuffer, out finalAddress, out relayed);
            // A null result means the bytes were not STUN, so they go to OnData.
            if (stunResponse == null)
            {
                this.OnData(finalBuffer, finalAddress, relayed);
            }
            else
            {
                string transactionId = Convert.ToBase64String(stunResponse.TransactionId);

                ICESendRequestArgs sendRequestArgs = null;
                lock (this.TransactionsLock)
                {
                    if (!this.PendingTransactions.TryGetValue(transactionId, out sendRequestArgs))
                    {
                        sendRequestArgs = null;
                    }
                }
                // Without a stored request, only binding requests are delivered. Other unmatched
                // messages, such as a reply after its request was cleaned up, are dropped.
                if (sendRequestArgs == null)
                {
                    if (stunResponse is STUNBindingRequest)
                    {
                        this.OnSTUNRequest(stunResponse, finalAddress, relayed);
                    }
                }
                else
                {
                    // With a stored request, a binding response also goes to the owner. Then the
                    // reply is validated as success or failure, and complete is raised either way.
                    if (stunResponse is STUNBindingResponse)
                    {
                        this.OnSTUNResponse(stunResponse, finalAddress, relayed);
                    }
                    this.RaiseSendRequestSuccess(sendRequestArgs, stunResponse, finalAddress, relayed);
                    this.RaiseSendRequestComplete(sendRequestArgs);
                }
            }
        }
        /// <summary>
        /// Intentionally empty; the loop is re-armed only by ListenReceiveComplete.
        /// </summary>
        private void ListenReceiveFailure(TcpReceiveFailureArgs e)
        {
        }
        private void ListenReceiveComplete(TcpReceiveCompleteArgs e)
        {
            this.DoListen();
        }

        /// <summary>
        /// Returns null for a valid reply, or the exception describing why it is not valid. A
        /// binding request needs a binding response, and the transaction IDs must match byte for
        /// byte. An error response must carry an error code: STUNException.CreateException maps
        /// known codes, and an unknown code gives STUNUnknownErrorCodeException holding that code.
        /// </summary>
        private Exception ValidateResponse(ICESendRequestArgs sendRequestArgs, STUNMessage response, TransportAddress remoteAddress)
        {
            if (sendRequestArgs.Request is STUNBindingRequest && !(response is STUNBindingResponse))
            {
                return new STUNInvalidResponseTypeException("Response type is invalid.");
            }
            // Replies arrive here only after their Base64 ID matched the stored request, so the
            // two IDs have the same length.
            for (int i = 0; i < sendRequestArgs.Request.TransactionId.Length; i++)
            {
                if (sendRequestArgs.Request.TransactionId[i] != response.TransactionId[i])
                {
                    return new STUNInvalidTransactionIdException("Response transaction ID does not match request transaction ID.");
                }
            }

            if (response.MessageType == STUNMessageType.ErrorResponse)
            {
                STUNErrorCodeAttribute errorCodeAttribute = response.GetErrorCode();
                if (errorCodeAttribute == null)
                {
                    return new STUNInvalidErrorCodeException("Error response received, but no error code was supplied.");
                }

                STUNException stunException = STUNException.CreateException(errorCodeAttribute.Code, response);
                if (stunException != null)
                {
                    return stunException;
                }

                return new STUNUnknownErrorCodeException(string.Format("Server responded with an unknown error code ({0}).", errorCodeAttribute.Code.ToString()), errorCodeAttribute.Code);
            }
            return null;
        }

        ///////////////
        // Send Raw
        ///////////////
        public int SendData(byte[] buffer, TransportAddress address, TransportAddress relay)
        {
            if (buffer == null)
            {
                throw new Exception("buffer cannot be null.");
            }
            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }
            if (this.IsClosed)
            {
                return -1;
            }
            try
            {
                byte[] newBuffer;
                TransportAddress newAddress;
                this.PreProcess(buffer, address, relay, out newBuffer, out newAddress);

                if (this.Socket != null)
                {
                    this.Socket.Send(newBuffer);
                }
                else
                {
                    this.VirtualSocket.Send(newBuffer);
                }
                return newBuffer.Length;
            }
            catch (Exception ex)
            {
                // Any send error closes the socket, so later calls return -1 and the receive loop
                // stops.
                if (Log.IsDebugEnabled) Log.Debug("Could not send on socket.", ex);
                if (this.Socket != null)
                {
                    this.Socket.Close();
                }
                else
                {
                    this.VirtualSocket.Close();
                }
                return -1;
            }
        }

        ///////////////
        // Raise Events
        ///////////////
        private bool RaiseSendRequestBeforeSend(ICESendRequestArgs sendRequestArgs)
        {
            if (sendRequestArgs.OnBeforeSend != null)
            {
                ICESendRequestBeforeSendArgs args = new ICESendRequestBeforeSendArgs()
                {
                    MessageBroker = this,
                    Request = sendRequestArgs.Request,
                    Address = sendRequestArgs.Address,
                    Attempt = sendRequestArgs.Attempt,
                    TurnRelay = sendRequestArgs.TurnRelay,
                    DynamicProperties = sendRequestArgs.DynamicProperties,
                    Cancel = false
                };

                sendRequestArgs.OnBeforeSend(args);

                return !args.Cancel;
            }
            return true;
        }
        private void RaiseSendRequestFailure(ICESendRequestArgs sendRequestArgs, System.Exception ex, bool stopped)
        {
            // Cleanup runs before OnFailure. If the failure handler resends with the same
            // transaction ID, its new entry is stored and is not removed afterwards.
            this.Cleanup(sendRequestArgs.Request);

            if (sendRequestArgs.OnFailure != null)
            {
                sendRequestArgs.OnFailure(new ICESendRequestFailureArgs()
                {
                    MessageBroker = this,
                    Request = sendRequestArgs.Request,
                    Address = sendRequestArgs.Address,
                    Attempt = sendRequestArgs.Attempt,
                    MaxAttempts = sendRequestArgs.MaxAttempts,
                    TurnRelay = sendRequestArgs.TurnRelay,
                    DynamicProperties = sendRequestArgs.DynamicProperties,
                    Exception = ex,
                    Stopped = stopped
                });
            }
        }
        private void RaiseSendRequestSuccess(ICESendRequestArgs sendRequestArgs, STUNMessage response, TransportAddress remoteAddress, bool relayed)
        {
            // A reply that fails validation becomes a failure with stopped false; the caller still
            // raises complete after it.
            System.Exception ex = this.ValidateResponse(sendRequestArgs, response, remoteAddress);
            if (ex == null)
            {
                this.Cleanup(sendRequestArgs.Request);

                if (sendRequestArgs.OnSuccess != null)
                {
                    sendRequestArgs.OnSuccess(new ICESendRequestSuccessArgs()
                    {
                        MessageBroker = this,
                        Request = sendRequestArgs.Request,
                        Address = sendRequestArgs.Address,
                        Attempt = sendRequestArgs.Attempt,
                        MaxAttempts = sendRequestArgs.MaxAttempts,
                        TurnRelay = sendRequestArgs.TurnRelay,
                        DynamicProperties = sendRequestArgs.DynamicProperties,
                        Response = response,
                        Relayed = relayed,
                        RemoteAddress = remoteAddress
                    });
                }
            }
            else
            {
                this.RaiseSendRequestFailure(sendRequestArgs, ex, false);
            }
        }
        /// <summary>
        /// Removes the stored entry for the request's transaction ID; an ID that is not stored is
        /// ignored.
        /// </summary>
        private void Cleanup(STUNMessage request)
        {
            string transactionId = Convert.ToBase64String(request.TransactionId);

            lock (this.TransactionsLock)
            {
                if (this.PendingTransactions.ContainsKey(transactionId))
                {
                    this.PendingTransactions.Remove(transactionId);
                }
            }
        }
        /// <summary>
        /// The complete callback carries no result; success or failure has already been raised for
        /// this request.
        /// </summary>
        private void RaiseSendRequestComplete(ICESendRequestArgs sendRequestArgs)
        {
            if (sendRequestArgs.OnComplete != null)
            {
                sendRequestArgs.OnComplete(new ICESendRequestCompleteArgs()
                {
                    MessageBroker = this,
                    Request = sendRequestArgs.Request,
                    Address = sendRequestArgs.Address,
                    Attempt = sendRequestArgs.Attempt,
                    MaxAttempts = sendRequestArgs.MaxAttempts,
                    TurnRelay = sendRequestArgs.TurnRelay,
                    DynamicProperties = sendRequestArgs.DynamicProperties
                });
            }
        }
        /// <summary>
        /// Unlike the request callbacks, the response callbacks do not carry the broker.
        /// </summary>
        private void RaiseSendResponseFailure(ICESendResponseArgs sendResponseArgs, System.Exception ex)
        {
            if (sendResponseArgs.OnFailure != null)
            {
                sendResponseArgs.OnFailure(new ICESendResponseFailureArgs()
                {
                    Response = sendResponseArgs.Response,
                    Address = sendResponseArgs.Address,
                    TurnRelay = sendResponseArgs.TurnRelay,
                    DynamicProperties = sendResponseArgs.DynamicProperties,
                    Exception = ex
                });
            }
        }
        private void RaiseSendResponseSuccess(ICESendResponseArgs sendResponseArgs)
        {
            if (sendResponseArgs.OnSuccess != null)
            {
                sendResponseArgs.OnSuccess(new ICESendResponseSuccessArgs()
                {
                    Response = sendResponseArgs.Response,
                    Address = sendResponseArgs.Address,
                    TurnRelay = sendResponseArgs.TurnRelay,
                    DynamicProperties = sendResponseArgs.DynamicProperties
                });
            }
        }
        private void RaiseSendResponseComplete(ICESendResponseArgs sendResponseArgs)
        {
            if (sendResponseArgs.OnComplete != null)
            {
                sendResponseArgs.OnComplete(new ICESendResponseCompleteArgs()
                {
                    Response = sendResponseArgs.Response,
                    Address = sendResponseArgs.Address,
                    TurnRelay = sendResponseArgs.TurnRelay,
                    DynamicProperties = sendResponseArgs.DynamicProperties
                });
            }
        }
    }
}
