using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Arguments passed to the completion callback of a disconnect call, carrying any exception
    /// raised.
    /// </summary>
    public class DisconnectCompleteArgs : BaseCompleteArgs
    {
        #region Properties

        /// <summary>
        /// The exception if one occurred.
        /// </summary>
        public Exception Exception { get; internal set; }      

        #endregion
    }
}
