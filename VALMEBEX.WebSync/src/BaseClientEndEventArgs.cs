using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Common base for client end events, raised once a request has completed: the response message
    /// plus any exception.
    /// </summary>
    public abstract class BaseClientEndEventArgs : BaseClientEventArgs
    {
        #region Public

        /// <summary>
        /// The response message.
        /// </summary>
        public Message Response { get; set; }

        /// <summary>
        /// The exception if one occurred.
        /// </summary>
        public Exception Exception { get; set; }

        #endregion
    }
}
