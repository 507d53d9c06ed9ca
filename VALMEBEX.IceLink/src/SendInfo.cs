/*
 * Exposes an outgoing STUN indication's data and addresses without handing out the message itself.
 * Data reads and writes the DATA attribute of the wrapped indication. PeerAddress comes from its
 * XOR-PEER-ADDRESS attribute, and AllocationAddress comes from the TURN allocation when one was
 * given. Each address getter builds a new TransportAddress and returns null when its source is
 * missing.
 */
using System.Net;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents information about outgoing message data.
    /// </summary>
    public class SendInfo
    {
        private STUNMessage Indication;
        private TURNAllocation Allocation;

        /// <summary>
        /// With no allocation given, AllocationAddress always returns null.
        /// </summary>
        internal SendInfo(STUNMessage indication)
            : this(indication, null)
        {
        }

        internal SendInfo(STUNMessage indication, TURNAllocation allocation)
        {
            Indication = indication;
            Allocation = allocation;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        public byte[] Data
        {
            get
            {
                STUNDataAttribute dataAttribute = Indication.GetData();
                if (dataAttribute == null)
                {
                    return null;
                }
                return dataAttribute.Data;
            }
            set
            {
                // Setting Data replaces the attribute on the wrapped indication itself, so any
                // code holding that message sees the change.
                Indication.SetData(new STUNDataAttribute(value));
            }
        }

        /// <summary>
        /// Gets the peer IP address and port.
        /// </summary>
        public TransportAddress PeerAddress
        {
            get
            {
                STUNXorPeerAddressAttribute peerAddressAttribute = Indication.GetXorPeerAddress();
                if (peerAddressAttribute == null)
                {
                    return null;
                }
                return new TransportAddress(peerAddressAttribute.IPAddress, peerAddressAttribute.Port);
            }
        }

        /// <summary>
        /// Gets the allocation IP address and port.
        /// </summary>
        public TransportAddress AllocationAddress
        {
            get
            {
                if (Allocation == null)
                {
                    return null;
                }
                return new TransportAddress(Allocation.LocalIPAddress, Allocation.LocalPort);
            }
        }
    }
}
