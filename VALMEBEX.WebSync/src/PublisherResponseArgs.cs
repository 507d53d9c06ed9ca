using System;
using System.Linq;

namespace VALMEBEX.WebSync
{
    /// <summary>
    /// A module to hold arguments from a publisher response.
    /// </summary>
    internal class PublisherResponseArgs
    {
        #region Public

        /// <summary>
        /// The response message.
        /// </summary>
        public Message Response { get { return Responses != null && Responses.Length > 0 ? Responses[0] : null; } set { Responses = new Message[] { value }; } }

        /// <summary>
        /// The response messages.
        /// </summary>
        public Message[] Responses { get; set; }

        /// <summary>
        /// The exception if one occurred.
        /// This value will also be set if the response was not successful as indicated by the <see cref="Notification.Successful"/>
        /// property on the <see cref="Response"/> property.
        /// </summary>
        public Exception Exception { get; set; } 

        #endregion
    }
}
