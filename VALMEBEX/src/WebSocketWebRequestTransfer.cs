using System;
using System.Collections.Specialized;
using System.Threading;

namespace VALMEBEX
{
    /// <summary>
    /// The default <see cref="WebSocketTransfer"/>, built on <see cref="WebSocket"/>. An http:// URL
    /// becomes ws://, and https:// becomes wss://.
    /// </summary>
    /// <remarks>
    /// One request is answered at a time: a message from the server answers the request sent last,
    /// and a message that arrives with no request waiting is dropped.
    /// </remarks>
    public class WebSocketWebRequestTransfer : WebSocketTransfer
    {
        private WebSocket WebSocket;
        private WebSocketRequest ActiveRequest;
        private object ActiveRequestLock = new object();

        public WebSocketWebRequestTransfer(string url)
        {
            url = url.Replace("https://", "wss://");
            url = url.Replace("http://", "ws://");
            WebSocket = new WebSocket(url);
        }

        public override void Open(NameValueCollection headers)
        {
            WebSocket.Open(new WebSocketOpenArgs
            {
                HandshakeTimeout = HandshakeTimeout,
                StreamTimeout = StreamTimeout,
                Headers = headers,
                OnSuccess = OnOpenSuccess,
                OnFailure = OnOpenFailure,
                OnStreamFailure = OnStreamFailure,
                OnRequestCreated = OnRequestCreated,
                OnResponseReceived = OnResponseReceived,
                OnReceive = Receive,
                Sender = Sender
            });
        }

        private void Receive(WebSocketReceiveArgs e)
        {
            WebSocketRequest request;
            lock (ActiveRequestLock)
            {
                request = ActiveRequest;
                ActiveRequest = null;
            }
            if (request == null)
            {
                Log.Warn("WebSocket message received with no request waiting; dropped.");
                return;
            }
            HttpResponseArgs responseArgs = new HttpResponseArgs(request.Args);
            if (e.IsText)
            {
                responseArgs.TextContent = e.TextMessage;
            }
            else
            {
                responseArgs.BinaryContent = e.BinaryMessage;
            }
            request.Callback(responseArgs);
        }

        /// <summary>
        /// Sends a request and waits for its response, at most the request's timeout.
        /// </summary>
        public override HttpResponseArgs Send(HttpRequestArgs requestArgs)
        {
            HttpResponseArgs responseArgs = null;
            // Not disposed: a late response may still set it.
            ManualResetEvent done = new ManualResetEvent(false);
            SendAsync(requestArgs, (e) =>
            {
                responseArgs = e;
                done.Set();
            });
            if (!done.WaitOne(requestArgs.Timeout > 0 ? requestArgs.Timeout : -1))
            {
                lock (ActiveRequestLock)
                {
                    ActiveRequest = null;
                }
                responseArgs = new HttpResponseArgs(requestArgs);
                responseArgs.Exception = new Exception(string.Format("The WebSocket request timed out after {0} ms.", requestArgs.Timeout));
            }
            return responseArgs;
        }

        public override void SendAsync(HttpRequestArgs requestArgs, SingleAction<HttpResponseArgs> callback)
        {
            if (!WebSocket.IsOpen)
            {
                callback(new HttpResponseArgs(requestArgs) { Exception = new Exception("The WebSocket is not open.") });
                return;
            }
            WebSocketSendArgs sendArgs = new WebSocketSendArgs
            {
                Timeout = requestArgs.Timeout
            };
            if (requestArgs.BinaryContent != null)
            {
                // Copied, since the WebSocket masks the message in place.
                sendArgs.BinaryMessage = (byte[])requestArgs.BinaryContent.Clone();
            }
            else
            {
                sendArgs.TextMessage = requestArgs.TextContent;
            }
            // Set before Send so that a reply arriving during Send finds the request.
            lock (ActiveRequestLock)
            {
                ActiveRequest = new WebSocketRequest
                {
                    Args = requestArgs,
                    Callback = callback
                };
            }
            WebSocket.Send(sendArgs);
        }

        public override void Shutdown()
        {
            WebSocket.Close();
        }
    }
}
