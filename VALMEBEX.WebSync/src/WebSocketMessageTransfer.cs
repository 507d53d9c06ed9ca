using System;
using System.Collections.Specialized;

namespace VALMEBEX.WebSync
{
    /**
     * Provides a message transfer that will use WebSockets.
    **/
    public class WebSocketMessageTransfer : MessageTransfer
    {
        /**
         * Provides a 'private' constructor to ensure that a URL is specified (see below).
        **/
        private WebSocketMessageTransfer()
        {
            // The key is the same for every instance, so a request's callback is told apart only
            // by the request args object that carries it.
            CallbackKey = "fm.websync.webSocketMessageTransfer.callback";
        }

        /**
         * The web socket transfer that will actually send the messages.
        **/
        private WebSocketTransfer WebSocketTransfer;

        /**
         * The key used to add the callback for an asynchronous message transfer.
        **/
        private string CallbackKey;

        /**
         * Provides the constructor that must be called with the URL for the server.
         * 
         * url - The url for the server to connect to.
        **/
        public WebSocketMessageTransfer(string url) : this()
        {
            // Set the url.
            Url = url;

            // Create the web socket transfer using the factory.
            WebSocketTransfer = WebSocketTransferFactory.GetWebSocketTransfer(Url);
        }

        /**
         * Provides access to the URL.
        **/
        public string Url
        {
            // The web socket transfer is built from the URL once, in the constructor, so setting
            // Url later does not change where messages are sent.
            get;
            set;
        }

        /**
         * Provides access to the handshake timeout.
        **/
        public int HandshakeTimeout
        {
            // Reads and writes go straight through to the underlying transfer; nothing is cached
            // on this class.
            get { return WebSocketTransfer.HandshakeTimeout; }
            set { WebSocketTransfer.HandshakeTimeout = value; }
        }

        /**
         * Provides access to the stream timeout.
        **/
        public int StreamTimeout
        {
            get { return WebSocketTransfer.StreamTimeout; }
            set { WebSocketTransfer.StreamTimeout = value; }
        }

        /**
         * Provides access to the sender associated with the web socket.
        **/
        public object Sender
        {
            // Stored on the underlying web socket transfer, so a value set here is the one that
            // transfer holds.
            get { return WebSocketTransfer.Sender; }
            set { WebSocketTransfer.Sender = value; }
        }

        /**
         * Provides access to the request created action.
        **/
        public SingleAction<HttpRequestCreatedArgs> OnRequestCreated
        {
            // These event hooks live on the underlying transfer, so assigning one here replaces
            // any handler set there directly.
            get { return WebSocketTransfer.OnRequestCreated; }
            set { WebSocketTransfer.OnRequestCreated = value; }
        }

        /**
         * Provides access to the response received action.
        **/
        public SingleAction<HttpResponseReceivedArgs> OnResponseReceived
        {
            get { return WebSocketTransfer.OnResponseReceived; }
            set { WebSocketTransfer.OnResponseReceived = value; }
        }

        /**
         * Provides access to the open success action.
        **/
        public SingleAction<WebSocketOpenSuccessArgs> OnOpenSuccess
        {
            get { return WebSocketTransfer.OnOpenSuccess; }
            set { WebSocketTransfer.OnOpenSuccess = value; }
        }

        /**
         * Provides access to the open failure action.
        **/
        public SingleAction<WebSocketOpenFailureArgs> OnOpenFailure
        {
            get { return WebSocketTransfer.OnOpenFailure; }
            set { WebSocketTransfer.OnOpenFailure = value; }
        }

        /**
         * Provides access to the stream failure action.
        **/
        public SingleAction<WebSocketStreamFailureArgs> OnStreamFailure
        {
            get { return WebSocketTransfer.OnStreamFailure; }
            set { WebSocketTransfer.OnStreamFailure = value; }
        }

        /**
         * Open a web socket connection.
        **/
        public void Open(NameValueCollection headers)
        {
            // Headers are passed through unchanged to the underlying transfer's open call.
            WebSocketTransfer.Open(headers);
        }

        /**
         * Sends the message(s) based on the specified request args.
         * 
         * requestArgs - The message request args specified.
        **/
        public override MessageResponseArgs SendMessages(MessageRequestArgs requestArgs)
        {
            // Convert the message request args to http request args.
            HttpRequestArgs httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);

            // Use the web socket transfer to transfer the request.
            HttpResponseArgs httpResponseArgs = WebSocketTransfer.Send(httpRequestArgs);

            // Convert the http response args to a message response args.
            return HttpResponseArgsToMessageResponseArgs(httpResponseArgs);
        }

        /**
         * Sends the message(s) asynchronously based on the specified request args.
         * The specified callback will be invoked once the messages are sent and a response
         * is received.
         * 
         * requestArgs - The message request args specified.
         * callback - The callback to invoke once the messages have been sent and a response
         *            has been received.
        **/
        public override void SendMessagesAsync(MessageRequestArgs requestArgs, SingleAction<MessageResponseArgs> callback)
        {
            // Convert the message request args to http request args.
            HttpRequestArgs httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);

            // Set the callback within the Dynamic for us to retrieve later.
            httpRequestArgs.SetDynamicValue(CallbackKey, callback);

            // Use the web socket transfer to transfer the request.
            WebSocketTransfer.SendAsync(httpRequestArgs, SendMessagesAsyncCallback);
        }

        /**
         * Handles the callback once the asynchronous transfer has completed.
        **/
        private void SendMessagesAsyncCallback(HttpResponseArgs httpResponseArgs)
        {
            // A null response, a response with no request args, or request args with no stored
            // callback all end quietly, and no caller callback is invoked.
            if (httpResponseArgs != null)
            {
                HttpRequestArgs httpRequestArgs = httpResponseArgs.RequestArgs;
                if (httpRequestArgs != null)
                {
                    // The callback was stored under CallbackKey by SendMessagesAsync on the same
                    // request args object, so the response must carry back that very object for it
                    // to be found.
                    SingleAction<MessageResponseArgs> callback = 
                        (SingleAction<MessageResponseArgs>)httpRequestArgs.GetDynamicValue(CallbackKey);
                    // The key is removed before invoking, so a second completion for the same
                    // request args finds no callback and does nothing.
                    if (callback != null)
                    {
                        // Remove the key from the http request args.
                        httpRequestArgs.UnsetDynamicValue(CallbackKey);

                        // Invoke the callback.
                        callback.Invoke(HttpResponseArgsToMessageResponseArgs(httpResponseArgs));
                    }
                }
            }
        }

        /**
         * Shutdown the web socket transfer.
        **/
        public override void Shutdown()
        {
            // Shutdown never throws; any failure from the underlying transfer is swallowed.
            try
            {
                WebSocketTransfer.Shutdown();
            }
            catch (Exception)
            {
                // Ignore any exceptions.
            }
        }
    }
}
