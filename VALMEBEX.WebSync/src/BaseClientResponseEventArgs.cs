using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Common base for client response events: the response message plus any exception, which may
    /// be set even when a response exists.
    /// </summary>
    public abstract class BaseClientResponseEventArgs : BaseClientEventArgs
    {
        #region Public

        /// <summary>
        /// The response message.
        /// </summary>
        public Message Response { get; set; }

        /// <summary>
        /// The exception if one occurred.
        /// This value will also be set if the response was not successful as indicated by the <see cref="Notification.Successful"/>
        /// property on the <see cref="BaseClientResponseEventArgs.Response"/> property.
        /// </summary>
        public Exception Exception { get; set; } 

        #endregion
    }
}
