using System;
using System.Collections.Specialized;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments of the response to a batch of messages sent through a message transfer.
    /// </summary>
    public class MessageResponseArgs : Dynamic
    {
        #region Constructors

        /// <summary>
        /// Creates the response arguments for the given request.
        /// </summary>
        /// <param name="requestArgs">The arguments of the request.</param>
        public MessageResponseArgs(MessageRequestArgs requestArgs)
        {
            RequestArgs = requestArgs;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The arguments of the request.
        /// </summary>
        public MessageRequestArgs RequestArgs { get; private set; }

        /// <summary>
        /// The response messages, or null if the response could not be read.
        /// </summary>
        public Message[] Messages { get; set; }

        /// <summary>
        /// The exception if one occurred.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// The response headers.
        /// </summary>
        public NameValueCollection Headers { get; set; }

        /// <summary>
        /// The response status code.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// The response body as text.
        /// </summary>
        public string TextContent { get; set; }

        /// <summary>
        /// The response body as bytes.
        /// </summary>
        public byte[] BinaryContent { get; set; }

        #endregion
    }
}
