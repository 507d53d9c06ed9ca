using System;
using System.Collections.Generic;
using VALMEBEX.WebSync;

namespace VALMEBEX.WebSync.Subscribers
{
    /// <summary>
    /// Entry point for reading and writing the per-channel subscribed-clients list carried in a
    /// message's "fm.subscribers" extension.
    /// </summary>
    public static class Base
    {
        /// <summary>
        /// The name of the Subscribers extension.
        /// </summary>
        public const string SubscribersExtensionName = "fm.subscribers";

        /// <summary>
        /// The prefix used for all subscriber channels.
        /// </summary>
        public const string SubscribersChannelPrefix = "/fm/subscribers";

        /// <summary>
        /// Sets the <see cref="SubscribedClient"/> information for each response channel.
        /// </summary>
        /// <param name="extensible">The <see cref="Extensible"/> to set the subscribed clients information on.</param>
        public static void SetSubscribedClients(Extensible extensible, Dictionary<string, SubscribedClient[]> subscribedClients)
        {
            // The dictionary is keyed by response channel; each value is the array of clients
            // subscribed to that channel.
            extensible.SetExtensionValueJson(SubscribersExtensionName, Serializer.SerializeSubscribedClients(subscribedClients));
        }

        /// <summary>
        /// Gets the <see cref="SubscribedClient"/> for each response channel.
        /// </summary>
        /// <param name="extensible">The response to get the subscribed clients array for.</param>
        /// <returns>An array of any clients that had just subscribed to the matched channels.</returns>
        public static Dictionary<string, SubscribedClient[]> GetSubscribedClients(Extensible extensible)
        {
            // A missing or unparseable extension yields null here, which is turned into an
            // exception rather than an empty dictionary, so callers never see null.
            Dictionary<string, SubscribedClient[]> subscribedClients = Serializer.DeserializeSubscribedClients(extensible.GetExtensionValueJson(SubscribersExtensionName));
            if (subscribedClients == null)
            {
                throw new Exception("Subscribed clients could not be parsed. Is the server missing a reference to the Subscribers extension?");
            }
            return subscribedClients;
        }
    }
}
