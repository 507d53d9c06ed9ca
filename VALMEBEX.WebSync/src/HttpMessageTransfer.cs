/*
 * Adapts the message-level transfer API onto an HTTP transfer obtained from HttpTransferFactory. A
 * synchronous send converts the request to HTTP args, sends it and converts the HTTP response
 * back. An asynchronous send attaches the caller's callback to the HTTP request args under
 * CallbackKey and passes the single shared SendMessagesAsyncCallback to the transfer. That method
 * reads the callback back from the response's RequestArgs, removes it and invokes it with the
 * converted response.
 */
using System;

namespace VALMEBEX.WebSync
{
    public class HttpMessageTransfer : MessageTransfer
    {
        #region Fields

        private HttpTransfer HttpTransfer;
        /// <summary>
        /// Key for the dynamic value that carries each async caller's callback on its own request
        /// args, so one shared completion method can serve many sends in flight at once.
        /// </summary>
        private String CallbackKey = "fm.websync.httpMessageTransfer.callback";

        #endregion

        #region Constructors

        /// <summary>
        ///   Default constructor.
        /// </summary>
        public HttpMessageTransfer()
        {
            // One transfer instance is obtained per object and reused for every send and for
            // Shutdown.
            HttpTransfer = HttpTransferFactory.GetHttpTransfer();
        }

        #endregion

        #region Functions

        /// <summary>
        ///   Send a Http request.
        /// </summary>
        /// <param name="requestArgs">The args to send.</param>
        /// <returns>The received response.</returns>
        public override MessageResponseArgs SendMessages(MessageRequestArgs requestArgs)
        {
            HttpRequestArgs httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);
            HttpResponseArgs httpResponseArgs = HttpTransfer.Send(httpRequestArgs);

            return HttpResponseArgsToMessageResponseArgs(httpResponseArgs);
        }

        /// <summary>
        ///   Send a Http request asynchronously.
        /// </summary>
        /// <param name="requestArgs">The args to send.</param>
        /// <param name="callback">The callback in which the result will be received.</param>
        public override void SendMessagesAsync(MessageRequestArgs requestArgs, SingleAction<MessageResponseArgs> callback)
        {
            HttpRequestArgs httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);
            httpRequestArgs.SetDynamicValue(CallbackKey, callback);

            HttpTransfer.SendAsync(httpRequestArgs, SendMessagesAsyncCallback);
        }

        private void SendMessagesAsyncCallback(HttpResponseArgs httpResponseArgs)
        {
            // Without a response or its request args the stored callback cannot be reached, so the
            // caller's callback is never invoked and only a debug line is written.
            if (httpResponseArgs == null)
            {
                Log.Debug("Failed to send message async callback because `httpResponseArgs` is null.");
                return;
            }

            if (httpResponseArgs.RequestArgs == null)
            {
                Log.Debug("Failed to send message async callback because `httpResponseArgs.RequestArgs` is null.");
                return;
            }

            var callback = (SingleAction<MessageResponseArgs>)httpResponseArgs.RequestArgs.GetDynamicValue(CallbackKey);
            if (callback != null)
            {
                // The key is removed before the call, so if the same request args reach this
                // method again, it finds no callback and logs instead of invoking it a second
                // time.
                httpResponseArgs.RequestArgs.UnsetDynamicValue(CallbackKey);

                callback(HttpResponseArgsToMessageResponseArgs(httpResponseArgs));
            }
            else
            {
                Log.Debug("Failed to send message async callback because `callback` is null.");
            }
        }

        /// <summary>
        ///   Shut down the Http transfer.
        /// </summary>
        public override void Shutdown()
        {
            try
            {
                // Any exception from the transfer's shutdown is swallowed, so a failure there does
                // not escape to the caller.
                HttpTransfer.Shutdown();
            }
            catch (Exception)
            {
                // suppress
            }
        }

        #endregion
    }
}
