/*
 * Holds a relayed transport address as an IP string, a port and the transaction ID used to mask
 * them, and converts between that form and the attribute's XOR-masked value bytes. FromValueBytes
 * reads the family byte, then unmasks the port and address with XorPort and XorIPAddress.
 * GetValueBytes applies the same helpers in the other direction. Both directions therefore need
 * the message's transaction ID.
 */
using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN XOR-RELAYED-ADDRESS attribute.
    /// </summary>
    public class STUNXorRelayedAddressAttribute : STUNAttribute
    {
        /// <summary>
        /// Used only by FromValueBytes, which sets the properties through an object initializer.
        /// </summary>
        private STUNXorRelayedAddressAttribute()
        {
        }

        /// <summary>
        /// Create a STUN XOR-RELAYED-ADDRESS attribute.
        /// </summary>
        public STUNXorRelayedAddressAttribute(string ipAddress, int port, byte[] transactionId)
        {
            IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
            Port = port;
            TransactionId = transactionId;
        }

        /// <summary>
        /// The IP address in string format (may be IPv4 or IPv6).
        /// </summary>
        public string IPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// The port.
        /// </summary>
        public int Port
        {
            get;
            set;
        }

        /// <summary>
        /// The transaction ID.
        /// </summary>
        public byte[] TransactionId
        {
            get;
            private set;
        }

        /// <summary>
        /// Parse a STUN XOR-RELAYED-ADDRESS attribute from value bytes.
        /// </summary>
        public static STUNXorRelayedAddressAttribute FromValueBytes(byte[] valueBytes, byte[] transactionId)
        {
            if (valueBytes == null || valueBytes.Length < 4)
            {
                return null;
            }

            //Read the address type.
            AddressType addressType = AddressType.Unknown;
            // Byte 1 carries the family: 0x01 for IPv4, 0x02 for IPv6; byte 0 is never read. Any
            // other family value returns null.
            if (valueBytes[1] == 0x01)
            {
                addressType = AddressType.IPv4;
            }
            else if (valueBytes[1] == 0x02)
            {
                addressType = AddressType.IPv6;
            }
            if (addressType == AddressType.Unknown)
            {
                return null;
            }

            //Read the port number (XOR).
            byte[] portBytes = BitAssistant.SubArray(valueBytes, 2, 2);
            XorPort(portBytes, transactionId);
            int port = BitAssistant.ToIntegerFromShortNetwork(portBytes, 0);

            //Read the IP address (XOR).
            int ipAddressBytesLength = (addressType == AddressType.IPv4) ? 4 : 16;
            // The value must hold 4 leading bytes plus 4 address bytes for IPv4 or 16 for IPv6, so
            // 8 or 20 in all. A shorter value returns null; extra bytes are ignored.
            if (valueBytes.Length < 4 + ipAddressBytesLength)
            {
                return null;
            }
            byte[] ipAddressBytes = BitAssistant.SubArray(valueBytes, 4, ipAddressBytesLength);
            XorIPAddress(ipAddressBytes, transactionId);
            string ipAddress = string.Empty;
            // If the unmasked bytes cannot be turned into an address string, the blank address of
            // the same family is used, and the parse still succeeds.
            try
            {
                ipAddress = TransportAddress.SanitizeIPAddress(LocalNetwork.GetAddress(ipAddressBytes));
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

            //Return the XOR-RELAYED-ADDRESS.
            return new STUNXorRelayedAddressAttribute() {TransactionId = transactionId, Port = port, IPAddress = ipAddress};
        }

        internal override byte[] GetValueBytes()
        {
            //Add fixed, reserved.
            ByteCollection bytes = new ByteCollection();
            // Byte 0 is written as zero, and FromValueBytes never reads it.
            bytes.Add(0x00);

            //Add address type.
            AddressType addressType = LocalNetwork.GetAddressType(IPAddress);
            if (addressType == AddressType.IPv4)
            {
                bytes.Add(0x01);
            }
            else if (addressType == AddressType.IPv6)
            {
                bytes.Add(0x02);
            }

            //Add port number (XOR).
            byte[] portBytes = BitAssistant.GetShortBytesFromIntegerNetwork(Port);
            // The port is masked after being written as two bytes in network order. The address
            // bytes are masked the same way below.
            XorPort(portBytes, TransactionId);
            bytes.AddRange(portBytes);

            //Add IP address (XOR).
            byte[] ipAddressBytes;
            // An address that LocalNetwork cannot convert falls back to blank bytes. The IPv4
            // blank is used only when the family found above is IPv4; otherwise the IPv6 blank is
            // used.
            try
            {
                ipAddressBytes = LocalNetwork.GetAddressBytes(IPAddress);
            }
            catch (Exception)
            {
                if (addressType == AddressType.IPv4)
                {
                    ipAddressBytes = STUNAttribute.BlankIPv4AddressBytes;
                }
                else
                {
                    ipAddressBytes = STUNAttribute.BlankIPv6AddressBytes;
                }
            }
            XorIPAddress(ipAddressBytes, TransactionId);
            bytes.AddRange(ipAddressBytes);

            return bytes.ToArray();
        }

        /// <summary>
        /// Output a string representation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("XOR-RELAYED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
