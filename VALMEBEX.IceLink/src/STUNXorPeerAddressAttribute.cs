using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a TURN XOR-PEER-ADDRESS attribute.
    /// </summary>
	public class STUNXorPeerAddressAttribute : STUNAttribute
    {
        // Reserve parameterless constructor.
        private STUNXorPeerAddressAttribute()
        {
        }

        /// <summary>
        /// Constructs a STUN XOR-PEER-ADDRESS attribute.
        /// </summary>
        /// <param name="ipAddress">IP address.</param>
        /// <param name="port">Port number.</param>
        /// <param name="transactionId">Transaction ID.</param>
        public STUNXorPeerAddressAttribute(string ipAddress, int port, byte[] transactionId)
        {
            IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
            Port = port;
            TransactionId = transactionId;
        }

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
		public string IPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the port number.
        /// </summary>
		public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the transaction Id.
        /// </summary>
        /// <remarks>This is not serialized in the value bytes. It is only used for XOR operations.</remarks>
        public byte[] TransactionId { get; private set; }

        /// <summary>
        /// Parsed a STUN XOR-PEER-ADDRESS attribute from a set of value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <param name="transactionId">Transaction Id.</param>
        /// <returns></returns>
        public static STUNXorPeerAddressAttribute FromValueBytes(byte[] valueBytes, byte[] transactionId)
        {
            // Determine address type.
            var addressType = AddressType.Unknown;
            // The second value byte carries the address family; the first is reserved and ignored.
            if (valueBytes[1] == STUNAddressFamily.IPv4)
            {
                addressType = AddressType.IPv4;
            }
            else if (valueBytes[1] == STUNAddressFamily.IPv6)
            {
                addressType = AddressType.IPv6;
            }

            // If the address type is invalid, bail out.
            if (addressType == AddressType.Unknown)
            {
                // Unknown families yield null rather than an exception, so callers must check the
                // result.
                return null;
            }

            // Decode the port.
            var portXorBytes = BitAssistant.SubArray(valueBytes, 2, 2);
            // The port is XORed in place before conversion, so the same routine both encodes and
            // decodes it.
            XorPort(portXorBytes, transactionId);
            var port = BitAssistant.ToIntegerFromShortNetwork(portXorBytes, 0);

            // Decode IP.
            var addressBytesLength = addressType == AddressType.IPv4 ? 4 : 16;
            // IPv4 takes 4 address bytes and IPv6 takes 16, both starting at offset 4 after
            // reserved, family and port.
            var addressXorBytes = BitAssistant.SubArray(valueBytes, 4, addressBytesLength);
            XorIPAddress(addressXorBytes, transactionId);

            // Parse the IP.
            var ipAddress = "";
            // An unparseable address falls back to the blank address of the same family instead of
            // failing the whole attribute.
            try
            {
                ipAddress = TransportAddress.SanitizeIPAddress(LocalNetwork.GetAddress(addressXorBytes));
            }
            catch (Exception)
            {
                if (addressType == AddressType.IPv4)
                {
                    ipAddress = STUNAttribute.BlankIPv4Address;
                }
                else
                {
                    ipAddress = STUNAttribute.BlankIPv6Address;
                }
            }

            // Construct the attribute.
            return new STUNXorPeerAddressAttribute()
            {
                TransactionId = transactionId,
				Port = port,
				IPAddress = ipAddress
            };
        }

        /// <summary>
        /// Gets the value bytes of the STUN XOR-PEER-ADDRESS attribute.
        /// </summary>
        /// <returns></returns>
        internal override byte[] GetValueBytes()
        {
            // Add reserved byte.
            var valueBytes = new ByteCollection();
            // Value layout is reserved byte, family byte, 2 port bytes, then 4 or 16 address
            // bytes; 8 or 20 bytes in total.
            valueBytes.Add(0x00);

            // Add address family.
            var addressType = LocalNetwork.GetAddressType(IPAddress);
            // If the address is neither IPv4 nor IPv6, no family byte is written and the port
            // lands at offset 1.
            if (addressType == AddressType.IPv4)
            {
                valueBytes.Add(STUNAddressFamily.IPv4);
            }
            else if (addressType == AddressType.IPv6)
            {
                valueBytes.Add(STUNAddressFamily.IPv6);
            }

            // Add port bytes.
            var portBytes = BitAssistant.GetShortBytesFromIntegerNetwork(Port);
            XorPort(portBytes, TransactionId);
            valueBytes.AddRange(portBytes);

            // Add address bytes.
            byte[] addressBytes;
            // An address that cannot be converted to bytes falls back to the blank address of its
            // family.
            try
            {
                addressBytes = LocalNetwork.GetAddressBytes(IPAddress);
            }
            catch (Exception)
            {
                if (addressType == AddressType.IPv4)
                {
                    addressBytes = STUNAttribute.BlankIPv4AddressBytes;
                }
                else
                {
                    addressBytes = STUNAttribute.BlankIPv6AddressBytes;
                }
            }
            // TransactionId must be set here; it is used for the XOR but is never written into the
            // value.
            XorIPAddress(addressBytes, TransactionId);
            valueBytes.AddRange(addressBytes);

            // Return bytes.
            return valueBytes.ToArray();
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents the attribute.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents the attribute.
        /// </returns>
        public override string ToString()
        {
            return string.Format("XOR-PEER-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
