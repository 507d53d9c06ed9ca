namespace VALMEBEX.WebSync
{
    /// <summary>
    /// State object to pass to deferred connect action.
    /// </summary>
    internal class DeferredRetryConnectState
    {
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DeferredRetryConnectState()
        {
        }

        #endregion

        /// <summary>
        /// The connect arguments.
        /// </summary>
        public ConnectArgs ConnectArgs { get; set; }

        /// <summary>
        /// The backoff timeout.
        /// </summary>
        public int BackoffTimeout { get; set; }
    }
}
