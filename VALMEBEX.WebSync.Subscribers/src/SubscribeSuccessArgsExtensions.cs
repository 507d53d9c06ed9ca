using System.Collections.Generic;
using VALMEBEX.WebSync;

namespace VALMEBEX.WebSync.Subscribers
{
    /// <summary>
    /// Lets a subscribe success handler read the subscribed-clients list the server attached to its
    /// response.
    /// </summary>
    public static class SubscribeSuccessArgsExtensions
    {
        #region Public Methods

        /// <summary>
        /// Gets an array of any clients that had just subscribed to the matched channels.
        /// </summary>
        /// <param name="args">The response to get the subscribed clients array for.</param>
        /// <returns>An array of any clients that had just subscribed to the matched channels.</returns>
        public static Dictionary<string, SubscribedClient[]> GetSubscribedClients(this SubscribeSuccessArgs args)
        {
            // Throws rather than returning null when the response carries no readable subscribers
            // extension.
            return Base.GetSubscribedClients(args);
        }

        #endregion
    }
}
