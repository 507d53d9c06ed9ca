using System.Collections.Specialized;

namespace VALMEBEX
{
    /// <summary>
    /// Sends HTTP-shaped requests through a WebSocket: each request goes out as one message and the
    /// next message from the server is its response. <see cref="WebSocketTransferFactory"/> creates
    /// the default, <see cref="WebSocketWebRequestTransfer"/>.
    /// </summary>
    public abstract class WebSocketTransfer
    {
        /// <summary>
        /// Gets or sets the timeout of the opening handshake, in milliseconds.
        /// </summary>
        public int HandshakeTimeout { get; set; }

        /// <summary>
        /// Gets or sets how long the open stream may stay silent before it fails, in milliseconds.
        /// </summary>
        public int StreamTimeout { get; set; }

        /// <summary>
        /// Gets or sets the sender passed on to the handlers.
        /// </summary>
        public object Sender { get; set; }

        public SingleAction<HttpRequestCreatedArgs> OnRequestCreated { get; set; }
        public SingleAction<HttpResponseReceivedArgs> OnResponseReceived { get; set; }
        public SingleAction<WebSocketOpenSuccessArgs> OnOpenSuccess { get; set; }
        public SingleAction<WebSocketOpenFailureArgs> OnOpenFailure { get; set; }
        public SingleAction<WebSocketStreamFailureArgs> OnStreamFailure { get; set; }

        protected WebSocketTransfer()
        {
            // The same defaults as WebSocketOpenArgs.
            HandshakeTimeout = 15000;
            StreamTimeout = 40000;
        }

        /// <summary>
        /// Opens the WebSocket; OnOpenSuccess or OnOpenFailure follows.
        /// </summary>
        /// <param name="headers">Headers added to the handshake request.</param>
        public abstract void Open(NameValueCollection headers);

        /// <summary>
        /// Sends a request and waits for its response.
        /// </summary>
        public abstract HttpResponseArgs Send(HttpRequestArgs requestArgs);

        /// <summary>
        /// Sends a request and calls back with its response.
        /// </summary>
        public abstract void SendAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback);

        /// <summary>
        /// Closes the WebSocket.
        /// </summary>
        public abstract void Shutdown();
    }
}
