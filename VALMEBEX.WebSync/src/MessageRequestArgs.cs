using System.Collections.Specialized;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments for sending a batch of messages through a message transfer.
    /// </summary>
    public class MessageRequestArgs : Dynamic
    {
        #region Constructors

        /// <summary>
        /// Creates the arguments with the headers to send.
        /// </summary>
        /// <param name="headers">The headers to send.</param>
        public MessageRequestArgs(NameValueCollection headers)
        {
            Headers = headers;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The messages to send.
        /// </summary>
        public Message[] Messages { get; set; }

        /// <summary>
        /// The headers to send.
        /// </summary>
        public NameValueCollection Headers { get; private set; }

        /// <summary>
        /// The number of milliseconds to wait for a response.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// The URL to send the messages to.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Whether the messages are sent in binary form; off unless a caller turns it on.
        /// </summary>
        public bool IsBinary { get; set; }

        /// <summary>
        /// The sender of the messages.
        /// </summary>
        public object Sender { get; set; }

        /// <summary>
        /// Raised before the messages are sent.
        /// </summary>
        public SingleAction<MessageRequestCreatedArgs> OnRequestCreated { get; set; }

        /// <summary>
        /// Raised after the response messages are received.
        /// </summary>
        public SingleAction<MessageResponseReceivedArgs> OnResponseReceived { get; set; }

        /// <summary>
        /// Raised before the underlying HTTP request is sent.
        /// </summary>
        public SingleAction<HttpRequestCreatedArgs> OnHttpRequestCreated { get; set; }

        /// <summary>
        /// Raised after the underlying HTTP response is received.
        /// </summary>
        public SingleAction<HttpResponseReceivedArgs> OnHttpResponseReceived { get; set; }

        #endregion
    }
}
