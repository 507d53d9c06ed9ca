using System.Linq;
using VALMEBEX.WebSync;

namespace VALMEBEX.WebSync.Subscribers
{
    /// <summary>
    /// Passed to the OnClientUnsubscribe callback when another client leaves a channel this client
    /// watches.
    /// </summary>
    public class ClientUnsubscribeArgs : BaseSuccessArgs
    {
        #region Internal Members

        /// <summary>
        /// Channel is stored without the "/fm/subscribers" prefix, so it matches the channel the
        /// application subscribed to.
        /// </summary>
        internal string _Channel;
        internal SubscribedClient _UnsubscribedClient;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes the <c>ClientUnsubscribeArgs</c>.
        /// </summary>
        /// <param name="channel">The channel that this client just had unsubscribed from.</param>
        /// <param name="unsubscribedClient">The client that unsubscribed.</param>
        public ClientUnsubscribeArgs(string channel, SubscribedClient unsubscribedClient)
        {
            // No null checks are made; the receive handler always passes the decoded client from
            // the notification.
            _Channel = channel;
            _UnsubscribedClient = unsubscribedClient;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the channel that this client just had unsubscribed from.
        /// </summary>
        public string Channel
        {
            get
            {
                return _Channel;
            }
        }

        /// <summary>
        /// Gets the client that unsubscribed.
        /// </summary>
        public SubscribedClient UnsubscribedClient
        {
            get
            {
                return _UnsubscribedClient;
            }
        }

        #endregion
    }
}
