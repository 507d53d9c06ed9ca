using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The xor peer address STUN attribute.
    /// </summary>
    public class XorPeerAddressAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The IP address.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// The port.
        /// </summary>
        public int Port { get; set; }
        
        /// <summary>
        /// The transaction ID.
        /// </summary>
        public DataBuffer TransactionId { get; private set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.XorPeerAddressType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private XorPeerAddressAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public XorPeerAddressAttribute(string ipAddress, int port, DataBuffer transactionId)
        {
            // The address is sanitized before storage; its family later decides the 8- or 20-byte
            // length.
            IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
            Port = port;
            TransactionId = transactionId;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="transactionId"></param>
		public static new XorPeerAddressAttribute ReadValueFrom(DataBuffer buffer, int offset, DataBuffer transactionId)
        {
            // An unknown family byte after the reserved byte makes this return null, so the caller
            // must check for it.
            var addressType = ReadAddressType(buffer, offset + 1);
            if (addressType == VALMEBEX.IceLink.AddressType.Unknown)
            {
                return null;
            }
            return new XorPeerAddressAttribute
            {
                TransactionId = transactionId,
                Port = ReadXorPort(buffer, offset + 2, transactionId),
                IPAddress = ReadXorIPAddress(buffer, offset + 4, addressType, transactionId)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            var addressType = LocalNetwork.GetAddressType(IPAddress);
            // - If IPv4: 8
            // - Otherwise: 20
            return (addressType == VALMEBEX.IceLink.AddressType.IPv4) ? 8 : 20;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            var addressType = LocalNetwork.GetAddressType(IPAddress);

            // - XOR PEER ADDRESS Attribute and Post-RFC 5389 Family:
            buffer.Write8(0x00, offset); // Reserved: 0x00
            WriteAddressType(buffer, offset + 1, addressType); // Family: 0x01 == IPv4
            // Masking uses TransactionId, which stays null when the private constructor is used.
            WriteXorPort(buffer, offset + 2, Port, TransactionId); // Port (X-Pad)
            WriteXorIPAddress(buffer, offset + 4, addressType, IPAddress, TransactionId); // Xor'd address.
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("XOR-PEER-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
