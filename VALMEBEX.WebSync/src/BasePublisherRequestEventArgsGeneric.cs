namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Adds the typed requests that are about to be sent.
    /// </summary>
    public abstract class BasePublisherRequestEventArgsGeneric<T> : BasePublisherRequestEventArgs
    {
        #region Public

        /// <summary>
        /// The requests.
        /// </summary>
        public T[] Requests { get; set; }

        #endregion
    }
}
