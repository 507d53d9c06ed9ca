using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// Base for all arguments that a client passes to the callbacks of a method.
    /// </summary>
    public abstract class BaseOutputArgs : Extensible
    {
        #region Properties

        /// <summary>
        /// The client that raised the callback.
        /// </summary>
        public Client Client { get; set; }

        /// <summary>
        /// The server's timestamp of the response, if there was one.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        #endregion
    }
}
