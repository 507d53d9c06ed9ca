using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Common base for publisher response events, with the exception if the request failed.
    /// </summary>
    public abstract class BasePublisherResponseEventArgs : BasePublisherEventArgs
    {
        #region Public

        /// <summary>
        /// The exception if one occurred.
        /// </summary>
        public Exception Exception { get; set; }

        #endregion
    }
}
