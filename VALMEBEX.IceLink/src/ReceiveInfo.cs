using System.Net;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents information about incoming message data.
    /// </summary>
    public class ReceiveInfo
    {
        /// <summary>
        /// Data reads and writes go to this message, so changes are visible to whoever holds it.
        /// </summary>
        private STUNMessage Indication;
        private TURNAllocation Allocation;

        /// <summary>
        /// The allocation may be null, and then both address properties return null.
        /// </summary>
        internal ReceiveInfo(STUNMessage indication, TURNAllocation allocation)
        {
            Indication = indication;
            Allocation = allocation;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        public byte[] Data
        {
            // Returns null when the message has no DATA attribute.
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
                if (Allocation == null)
                {
                    return null;
                }
                // Here the peer is the allocation's client address, not an XOR-PEER-ADDRESS from
                // the message.
                return new TransportAddress(Allocation.ClientAddress.IPAddress, Allocation.ClientAddress.Port);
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
                // The relayed address and port of the allocation.
                return new TransportAddress(Allocation.LocalIPAddress, Allocation.LocalPort);
            }
        }
    }
}
