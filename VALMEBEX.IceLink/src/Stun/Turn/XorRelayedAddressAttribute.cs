using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The xor relayed address STUN attribute.
    /// </summary>
    public class XorRelayedAddressAttribute : Attribute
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
                return Attribute.XorRelayedAddressType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private XorRelayedAddressAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public XorRelayedAddressAttribute(string ipAddress, int port, DataBuffer transactionId)
        {
            // The address is sanitized first; its family then fixes the encoded size.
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
		public static new XorRelayedAddressAttribute ReadValueFrom(DataBuffer buffer, int offset, DataBuffer transactionId)
        {
            // A null return signals an unknown family, since the reserved byte comes before the
            // family byte.
            var addressType = ReadAddressType(buffer, offset + 1);
            if (addressType == VALMEBEX.IceLink.AddressType.Unknown)
            {
                return null;
            }
            return new XorRelayedAddressAttribute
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

            // - XOR RELAYED ADDRESS Attribute and Post-RFC 5389 Family:
            buffer.Write8(0x00, offset); // Reserved: 0x00
            WriteAddressType(buffer, offset + 1, addressType); // Family: 0x01 == IPv4
            // Masking requires TransactionId, which the private constructor leaves null.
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
            return string.Format("XOR-RELAYED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
