namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Adds the typed requests that were sent and the responses that came back.
    /// </summary>
    public abstract class BasePublisherResponseEventArgsGeneric<T> : BasePublisherResponseEventArgs
    {
        #region Public

        /// <summary>
        /// The requests.
        /// </summary>
        public T[] Requests { get; set; }

        /// <summary>
        /// The responses.
        /// </summary>
        public T[] Responses { get; set; }

        #endregion
    }
}
