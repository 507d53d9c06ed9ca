using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// An abstract factory for <see cref="MessageTransfer">message transfers</see>.
    /// </summary>
    public class MessageTransferFactory
    {
        #region Http

        /// <summary>
        /// Creates a new <see cref="HttpMessageTransfer"/> object.
        /// </summary>
        /// <returns>A <see cref="HttpMessageTransfer"/> object</returns>
        /// <exception cref="Exception">An error occurred while creating the <see cref="HttpMessageTransfer"/> object.</exception>
        public static EmptyFunction<MessageTransfer> CreateHttpMessageTransfer { get; set; }

        /// <summary>
        /// Creates a new <see cref="HttpMessageTransfer"/> object.
        /// </summary>
        /// <returns>A <see cref="HttpMessageTransfer"/> object</returns>
        /// <exception cref="Exception">An error occurred while creating the <see cref="HttpMessageTransfer"/> object.</exception>
        public static MessageTransfer GetHttpMessageTransfer()
        {
            // Installs the default factory the first time it is needed, so callers may leave the
            // hook unset.
            if (CreateHttpMessageTransfer == null)
            {
                CreateHttpMessageTransfer = DefaultCreateHttpMessageTransfer;
            }
            
            var messageTransfer = CreateHttpMessageTransfer();

            // A custom factory returning null falls back to the default instead of handing null to
            // callers.
            if (messageTransfer == null)
            {
                messageTransfer = DefaultCreateHttpMessageTransfer();
            }

            return messageTransfer;
        }

        /// <summary>
        /// Default used both when no factory is set and when a custom factory returns null.
        /// </summary>
        internal static MessageTransfer DefaultCreateHttpMessageTransfer()
        {
            return new HttpMessageTransfer();
        }

        #endregion

        #region WebSocket

        /// <summary>
        /// Creates a new <see cref="WebSocketMessageTransfer"/> object.
        /// </summary>
        /// <param name="requestUrl">The url to use for communication.</param>
        /// <returns>A <see cref="WebSocketMessageTransfer"/> object</returns>
        /// <exception cref="Exception">An error occurred while creating the <see cref="WebSocketMessageTransfer"/> object.</exception>
        public static SingleFunction<string, WebSocketMessageTransfer> CreateWebSocketMessageTransfer { get; set; }

        /// <summary>
        /// Creates a new <see cref="WebSocketMessageTransfer"/> object.
        /// </summary>
        /// <param name="requestUrl">The url to use for communication.</param>
        /// <returns>A <see cref="WebSocketMessageTransfer"/> object</returns>
        /// <exception cref="Exception">An error occurred while creating the <see cref="WebSocketMessageTransfer"/> object.</exception>
        public static WebSocketMessageTransfer GetWebSocketMessageTransfer(string requestUrl)
        {
            // Installs the default factory the first time it is needed, so callers may leave the
            // hook unset.
            if (CreateWebSocketMessageTransfer == null)
            {
                CreateWebSocketMessageTransfer = DefaultCreateWebSocketMessageTransfer;
            }

            var messageTransfer = CreateWebSocketMessageTransfer(requestUrl);

            // A custom factory returning null falls back to the default built for the same url.
            if (messageTransfer == null)
            {
                messageTransfer = DefaultCreateWebSocketMessageTransfer(requestUrl);
            }

            return messageTransfer;
        }

        /// <summary>
        /// Default used both when no factory is set and when a custom factory returns null.
        /// </summary>
        internal static WebSocketMessageTransfer DefaultCreateWebSocketMessageTransfer(string requestUrl)
        {
            return new WebSocketMessageTransfer(requestUrl);
        }

        #endregion
    }
}
