namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Base for all method arguments that a client sends to the server.
    /// </summary>
    public abstract class BaseInputArgs : Extensible
    {
        #region Properties

        /// <summary>
        /// The URL to send this request to, in place of the client's request URL.
        /// </summary>
        public string RequestUrl { get; set; }

        /// <summary>
        /// The number of milliseconds to wait for this request, in place of the client's request timeout.
        /// </summary>
        public int? RequestTimeout { get; set; }

        /// <summary>
        /// Whether this request is sent synchronously, in place of the client's setting.
        /// </summary>
        public bool? Synchronous { get; set; }

        /// <summary>
        /// Whether this request is a retry of an earlier one.
        /// </summary>
        public bool IsRetry { get; set; }

        #endregion
    }
}
