using System;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// A module to hold arguments from a client response.
    /// </summary>
    internal class ClientResponseArgs : Dynamic
    {
        #region Public

        /// <summary>
        /// The response message; the first of <see cref="Responses"/>, so both name one value.
        /// </summary>
        public Message Response { get { return Responses != null && Responses.Length > 0 ? Responses[0] : null; } set { Responses = new Message[] { value }; } }

        /// <summary>
        /// The response messages.
        /// </summary>
        public Message[] Responses { get; set; }

        /// <summary>
        /// The exception if one occurred.
        /// This value will also be set if the response was not successful as indicated by the <see cref="BaseMessage.Successful"/>
        /// property on the <see cref="Response"/> property.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets the error code from the exception, if possible; otherwise `-1`.
        /// </summary>
        public int ErrorCode { get { return BaseFailureArgs.GetErrorCode(Exception); } }

        #endregion
    }
}
