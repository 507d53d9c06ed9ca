using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// The contract for a message transfer implementation.
    /// </summary>
    public abstract class MessageTransfer
    {
        /// <summary>
        /// Key under which the caller's callback is parked on the request while an asynchronous
        /// send is in flight.
        /// </summary>
        private string MessageTransferCallbackKey = "fm.websync.messageTransfer.callback";
        /// <summary>
        /// Key that links an HTTP request back to the message request that produced it, so the
        /// response can be mapped back.
        /// </summary>
        private string RequestArgsKey = "fm.websync.messageTransfer.requestArgs";

        /// <summary>
        /// Performs a synchronous transfer of messages.
        /// </summary>
        /// <param name="requestArgs">The <see cref="MessageRequestArgs"/> object.</param>
        /// <returns>The <see cref="MessageResponseArgs"/> object.</returns>
        /// <remarks>Unless you a particularly doing specific low level work, this will likely not be used.</remarks>
        public MessageResponseArgs Send(MessageRequestArgs requestArgs)
        {
            // Raised before sending so observers see the request even if the send throws.
            RaiseRequestCreated(requestArgs);

            MessageResponseArgs messageResponseArgs;
            try
            {
                // The response event is raised only on success; an exception skips it and is
                // returned in the result instead of thrown.
                messageResponseArgs = SendMessages(requestArgs);
                RaiseResponseReceived(messageResponseArgs);
            }
            catch (Exception ex)
            {
                messageResponseArgs = new MessageResponseArgs(requestArgs) { Exception = ex };
            }

            return messageResponseArgs;
        }

        /// <summary>
        /// Performs a synchronous transfer of messages.
        /// </summary>
        /// <param name="requestArgs">The <see cref="MessageRequestArgs"/> object.</param>
        /// <returns>The <see cref="MessageResponseArgs"/> object.</returns>
        /// <remarks>Use this method if you are manually calling methods and want them handled on every platform type.
        /// After message transfers have been constructed, you will likely use this method most often.</remarks>
        public abstract MessageResponseArgs SendMessages(MessageRequestArgs requestArgs);

        /// <summary>
        /// Performs a asynchronous transfer of messages.
        /// </summary>
        /// <param name="requestArgs">The <see cref="MessageRequestArgs"/> object.</param>
        /// <param name="callback">The callback for when the asynchronous process is complete.</param>
        /// <remarks>Unless you are particularly doing specific low level work, this will likely not be used.</remarks>
        public void SendAsync(MessageRequestArgs requestArgs, SingleAction<MessageResponseArgs> callback)
        {
            RaiseRequestCreated(requestArgs);
            
            // The callback travels with the request so the shared SendAsyncCallback can find it
            // without per-call closures.
            requestArgs.SetDynamicValue(MessageTransferCallbackKey, callback);

            try
            {
                SendMessagesAsync(requestArgs, SendAsyncCallback);
            }
            catch(Exception ex)
            {
                // A synchronous throw is reported through the callback, so callers always get
                // exactly one completion either way.
                callback(new MessageResponseArgs(requestArgs) { Exception = ex });
            }
        }

        private void SendAsyncCallback(MessageResponseArgs responseArgs)
        {
            // Removes the parked callback before invoking it so the request does not keep it alive
            // or reuse it.
            SingleAction<MessageResponseArgs> callback = (SingleAction<MessageResponseArgs>)responseArgs.RequestArgs.GetDynamicValue(MessageTransferCallbackKey);
            responseArgs.RequestArgs.UnsetDynamicValue(MessageTransferCallbackKey);

            // Observers are notified before the caller's callback runs.
            RaiseResponseReceived(responseArgs);

            callback(responseArgs);
        }

        /// <summary>
        /// Performs a asynchronous transfer of messages.
        /// </summary>
        /// <param name="requestArgs">The <see cref="MessageRequestArgs"/> object.</param>
        /// <param name="callback">The callback for when the asynchronous process is complete.</param>
        /// <remarks>Use this method if you are manually calling methods and want them handled on every platform type.
        /// After message transfers have been constructed, you will likely use this method most often.</remarks>
        public abstract void SendMessagesAsync(MessageRequestArgs requestArgs, SingleAction<MessageResponseArgs> callback);

        private static void RaiseRequestCreated(MessageRequestArgs requestArgs)
        {
            if (requestArgs.OnRequestCreated != null)
            {
                requestArgs.OnRequestCreated(new MessageRequestCreatedArgs()
                {
                    Requests = requestArgs.Messages,
                    Sender = requestArgs.Sender
                });
            }
        }

        private static void RaiseResponseReceived(MessageResponseArgs responseArgs)
        {
            // Skipped when the transfer failed, so observers only ever see real responses.
            if (responseArgs.Exception == null &&
                responseArgs.RequestArgs.OnResponseReceived != null)
            {
                responseArgs.RequestArgs.OnResponseReceived(new MessageResponseReceivedArgs()
                {
                    Responses = responseArgs.Messages,
                    Sender = responseArgs.RequestArgs.Sender
                });
            }
        }

        /// <summary>
        /// Shuts the message transfer system down.
        /// </summary>
        public abstract void Shutdown();

        /// <summary>
        /// Convert a <see cref="MessageRequestArgs"/> object to an <see cref="HttpRequestArgs"/> object.
        /// </summary>
        /// <param name="requestArgs">The <see cref="MessageRequestArgs"/> object.</param>
        /// <returns>The <see cref="HttpRequestArgs"/> object.</returns>
        public HttpRequestArgs MessageRequestArgsToHttpRequestArgs(MessageRequestArgs requestArgs)
        {
            // Every message batch is sent as a POST; dynamic properties are shared, not copied.
            HttpRequestArgs httpRequestArgs = new HttpRequestArgs()
            {
                Method = HttpMethod.Post,
                OnRequestCreated = requestArgs.OnHttpRequestCreated,
                OnResponseReceived = requestArgs.OnHttpResponseReceived,
                Sender = requestArgs.Sender,
                Timeout = requestArgs.Timeout,
                Url = requestArgs.Url,
                DynamicProperties = requestArgs.DynamicProperties
            };

            // Stored so HttpResponseArgsToMessageResponseArgs can recover the original message
            // request.
            httpRequestArgs.SetDynamicValue(RequestArgsKey, requestArgs);

            foreach (var key in requestArgs.Headers.AllKeys)
            {
                httpRequestArgs.Headers[key] = requestArgs.Headers[key];
            }

            // JSON body and content type are always set first; a binary request then overrides the
            // type and adds a binary body.
            httpRequestArgs.TextContent = Message.ToJsonMultiple(requestArgs.Messages);
            httpRequestArgs.Headers["Content-Type"] = "application/json";

            if (requestArgs.IsBinary)
            {
                httpRequestArgs.BinaryContent = Message.ToBinaryMultiple(requestArgs.Messages);
                httpRequestArgs.Headers["Content-Type"] = "application/octet-stream";
            }

            return httpRequestArgs;
        }

        /// <summary>
        /// Convert a <see cref="HttpResponseArgs"/> object to an <see cref="MessageResponseArgs"/> object.
        /// </summary>
        /// <param name="httpResponseArgs">The <see cref="HttpResponseArgs"/> object.</param>
        /// <returns>The <see cref="MessageResponseArgs"/> object.</returns>
        public MessageResponseArgs HttpResponseArgsToMessageResponseArgs(HttpResponseArgs httpResponseArgs)
        {
            // Depends on MessageRequestArgsToHttpRequestArgs having stored the request under this
            // key.
            MessageRequestArgs messageRequestArgs = (MessageRequestArgs)httpResponseArgs.RequestArgs.GetDynamicValue(RequestArgsKey);

            MessageResponseArgs messageResponseArgs = new MessageResponseArgs(messageRequestArgs)
            {
                StatusCode = httpResponseArgs.StatusCode,
                TextContent = httpResponseArgs.TextContent,
                BinaryContent = httpResponseArgs.BinaryContent,
                Exception = httpResponseArgs.Exception,
                Headers = httpResponseArgs.Headers
            };

            // Text content wins over binary; when neither is present Messages stays unset.
            if (!string.IsNullOrEmpty(httpResponseArgs.TextContent))
            {
                messageResponseArgs.Messages = Message.FromJsonMultiple(httpResponseArgs.TextContent);
            }
            else if (httpResponseArgs.BinaryContent != null)
            {
                messageResponseArgs.Messages = Message.FromBinaryMultiple(httpResponseArgs.BinaryContent);
            }

            return messageResponseArgs;
        }
    }
}
