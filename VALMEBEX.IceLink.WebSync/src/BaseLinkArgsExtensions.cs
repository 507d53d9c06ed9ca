using System.Collections.Generic;

using VALMEBEX.WebSync;

namespace VALMEBEX.IceLink.WebSync
{
    /// <summary>
    /// Contains extension methods for BaseLinkArgs.
    /// </summary>
    public static class BaseLinkArgsExtensions
    {
        /// <summary>
        /// Get the peer client for a link.
        /// </summary>
        /// <param name="baseLinkArgs">The link arguments.</param>
        /// <returns>The peer client for the link.</returns>
        public static PeerClient GetPeerClient(this BaseLinkArgs baseLinkArgs)
        {
            // Peer state is expected to hold the bound records given to Link or
            // ReceiveOfferAnswer; any other type makes this cast throw.
            return new PeerClient(baseLinkArgs.PeerId, (Dictionary<string, Record>)baseLinkArgs.PeerState);
        }
    }
}
