using VALMEBEX.WebSync;

namespace VALMEBEX.WebSync.Subscribers
{
    /// <summary>
    /// Passed to the OnClientSubscribe callback when another client joins a channel this client
    /// watches.
    /// </summary>
    public class ClientSubscribeArgs : BaseSuccessArgs
    {
        #region Internal Members

        /// <summary>
        /// Holds the application's channel name with the "/fm/subscribers" prefix already removed
        /// by the receive handler.
        /// </summary>
        internal string _Channel;
        internal SubscribedClient _SubscribedClient;

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes the <c>ClientSubscribeArgs</c>.
        /// </summary>
        /// <param name="channel">The channel that this client just subscribed to.</param>
        /// <param name="subscribedClient">The client that subscribed.</param>
        public ClientSubscribeArgs(string channel, SubscribedClient subscribedClient)
        {
            _Channel = channel;
            _SubscribedClient = subscribedClient;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the channel that this client just subscribed to.
        /// </summary>
        public string Channel
        {
            get
            {
                return _Channel;
            }
        }

        /// <summary>
        /// Gets the client that subscribed.
        /// </summary>
        public SubscribedClient SubscribedClient
        {
            get
            {
                return _SubscribedClient;
            }
        }

        #endregion
    }
}
