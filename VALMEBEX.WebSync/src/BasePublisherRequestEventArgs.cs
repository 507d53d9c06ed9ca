namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Common base for publisher request events; a handler sets Cancel to stop the request from
    /// being sent.
    /// </summary>
    public abstract class BasePublisherRequestEventArgs : BasePublisherEventArgs
    {
        #region Public

        /// <summary>
        /// A flag indicating whether the request should be canceled.
        /// </summary>
        public bool Cancel { get; set; }

        #endregion
    }
}
