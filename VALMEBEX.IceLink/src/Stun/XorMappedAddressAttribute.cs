using System;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// The xor mapped address STUN attribute.
    /// </summary>
    public class XorMappedAddressAttribute : Attribute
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
                return Attribute.XorMappedAddressType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private XorMappedAddressAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public XorMappedAddressAttribute(string ipAddress, int port, DataBuffer transactionId)
        {
            // The address is sanitized before it is stored, and its family later decides whether 8
            // or 20 bytes are written.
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
		public static new XorMappedAddressAttribute ReadValueFrom(DataBuffer buffer, int offset, DataBuffer transactionId)
        {
            // The family byte sits after one reserved byte; an unknown family returns null, so
            // callers must expect a missing attribute.
            var addressType = ReadAddressType(buffer, offset + 1);
            if (addressType == VALMEBEX.IceLink.AddressType.Unknown)
            {
                return null;
            }
            return new XorMappedAddressAttribute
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
            // The family is derived again from IPAddress on every write, so it stays consistent
            // with GetValueLength only while IPAddress does not change between the two calls.
            var addressType = LocalNetwork.GetAddressType(IPAddress);

            // - XOR MAPPED ADDRESS Attribute and Post-RFC 5389 Family:
            buffer.Write8(0x00, offset); // Reserved: 0x00
            WriteAddressType(buffer, offset + 1, addressType); // Family: 0x01 == IPv4
            // Masking needs TransactionId, which is only set through the public constructor or the
            // reader; the private constructor leaves it null.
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
            return string.Format("XOR-MAPPED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
