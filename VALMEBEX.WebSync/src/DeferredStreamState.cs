namespace VALMEBEX.WebSync
{
    /// <summary>
    /// State object for deferred stream start.
    /// </summary>
    internal class DeferredStreamState
    {
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DeferredStreamState()
        {
        }

        #endregion

        /// <summary>
        /// The connect arguments.
        /// </summary>
        public ConnectArgs ConnectArgs { get; set; }

        /// <summary>
        /// A flag indicating whether any messages were received.
        /// </summary>
        public bool ReceivedMessages { get; set; }
    }
}
