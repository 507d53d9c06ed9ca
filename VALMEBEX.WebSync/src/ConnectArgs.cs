using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Represents a connect operation: a handshake followed by a stream that stays open.
    /// </summary>
    public class ConnectArgs : BaseInputArgs
    {
        #region Constructors

        /// <summary>
        /// Instantiate new settings.
        /// </summary>
        public ConnectArgs()
        {
            RetryMode = ConnectRetryMode.Intelligent;
            RetryBackoff = DefaultRetryBackoff;
        }

        /// <summary>
        /// Waits 250 ms before the first retry and doubles the wait for each further one, up to 15 s,
        /// so that a server that is down is not asked again at once.
        /// </summary>
        private static int DefaultRetryBackoff(BackoffArgs e)
        {
            return e.Index <= 0 ? 250 : Math.Min(Math.Max(e.LastTimeout, 250) * 2, 15000);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Complete event handler.
        /// </summary>
        public SingleAction<ConnectCompleteArgs> OnComplete { get; set; }

        /// <summary>
        /// Success event handler.
        /// </summary>
        public SingleAction<ConnectSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Failure event handler.
        /// </summary>
        public SingleAction<ConnectFailureArgs> OnFailure { get; set; }

        /// <summary>
        /// Stream failure event handler; raised when an open stream is lost.
        /// </summary>
        public SingleAction<StreamFailureArgs> OnStreamFailure { get; set; }

        /// <summary>
        /// Raised once the subscriptions and bindings are restored after a reconnect.
        /// </summary>
        public SingleAction<StateRestoredArgs> OnStateRestored { get; set; }

        /// <summary>
        /// How a failed connect is retried.
        /// </summary>
        public ConnectRetryMode RetryMode { get; set; }

        /// <summary>
        /// Gives the number of milliseconds to wait before each retry.
        /// </summary>
        public RetryBackoffCallback RetryBackoff { get; set; }

        /// <summary>
        /// Whether this connect follows a lost stream.
        /// </summary>
        public bool IsReconnect { get; set; }

        /// <summary>
        /// The client ID of the connection that was lost, sent to the server on a reconnect.
        /// </summary>
        public Guid? LastClientId { get; set; }

        /// <summary>
        /// The session ID of the connection that was lost, sent to the server on a reconnect.
        /// </summary>
        public Guid? LastSessionId { get; set; }

        #endregion
    }
}
