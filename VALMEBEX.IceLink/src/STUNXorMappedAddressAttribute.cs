/*
 * Holds the address and port of a STUN XOR-MAPPED-ADDRESS attribute in plain form and converts
 * them to and from the obscured wire value. The layout matches the plain mapped-address attribute:
 * a zero byte, a family byte, two port bytes, then 4 or 16 address bytes. On both read and write,
 * the port and address bytes pass through XorPort and XorIPAddress using the transaction ID.
 * Because the same XOR is applied in each direction, encoding and then decoding with the same
 * transaction ID returns the original address and port.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN XOR-MAPPED-ADDRESS attribute.
    /// </summary>
    public class STUNXorMappedAddressAttribute : STUNAttribute
    {
        /// <summary>
        /// Used by FromValueBytes, which also stores the transaction ID so the parsed attribute can
        /// be serialized again.
        /// </summary>
        private STUNXorMappedAddressAttribute() { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        /// <param name="transactionId">The transaction ID.</param>
        public STUNXorMappedAddressAttribute(string ipAddress, int port, byte[] transactionId)
        {
            IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
            Port = port;
            // The transaction ID is kept because GetValueBytes needs it to XOR the port and
            // address. It must equal the ID the receiver decodes with, or the receiver recovers a
            // different address and port.
            TransactionId = transactionId;
        }

        /// <summary>
        /// The IP address.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// The port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The (non-XOR'd) transaction ID.
        /// </summary>
        public byte[] TransactionId { get; private set; }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <param name="transactionId">The transaction ID.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNXorMappedAddressAttribute FromValueBytes(byte[] valueBytes, byte[] transactionId)
        {
            var addressType = AddressType.Unknown;
            // Byte 1 is the address family; byte 0 is not read, and unknown families return null
            // below.
            if (valueBytes[1] == STUNAddressFamily.IPv4)
            {
                addressType = AddressType.IPv4;
            }
            else if (valueBytes[1] == STUNAddressFamily.IPv6)
            {
                addressType = AddressType.IPv6;
            }
            if (addressType == AddressType.Unknown)
            {
                // unknown address family
                return null;
            }
            // The port bytes are extracted and XORed before conversion, so port holds the real
            // value rather than the wire value.
            var portBytes = BitAssistant.SubArray(valueBytes, 2, 2);
            XorPort(portBytes, transactionId);
            var port = BitAssistant.ToIntegerFromShortNetwork(portBytes, 0);
            // The address begins at byte 4, with 4 bytes for IPv4 or 16 for IPv6. These bytes are
            // XORed with the transaction ID before being turned into a string.
            var ipBytesLength = addressType == AddressType.IPv4 ? 4 : 16;
            var ipAddressBytes = BitAssistant.SubArray(valueBytes, 4, ipBytesLength);
            XorIPAddress(ipAddressBytes, transactionId);
            var ipAddress = string.Empty;
            try
            {
                ipAddress = TransportAddress.SanitizeIPAddress(LocalNetwork.GetAddress(ipAddressBytes));
            }
            catch (Exception)
            {
                // A conversion failure falls back to the blank address of the parsed family rather
                // than rejecting the attribute.
                if (addressType == AddressType.IPv4)
                {
                    ipAddress = BlankIPv4Address;
                }
                else
                {
                    ipAddress = BlankIPv6Address;
                }
            }
            // TransactionId is set through the private setter so that GetValueBytes on this
            // instance can re-encode with the same ID.
            return new STUNXorMappedAddressAttribute()
            {
                TransactionId = transactionId,
                Port = port,
                IPAddress = ipAddress
            };
        }

        internal override byte[] GetValueBytes()
        {
            var bc = new ByteCollection();
            bc.Add(0);
            var addressType = LocalNetwork.GetAddressType(IPAddress);
            if (addressType == AddressType.IPv4)
            {
                bc.Add(STUNAddressFamily.IPv4);
            }
            else if (addressType == AddressType.IPv6)
            {
                bc.Add(STUNAddressFamily.IPv6);
            }
            // The port is converted to network order first and XORed afterwards, the reverse of
            // the decode order in FromValueBytes.
            var portBytes = BitAssistant.GetShortBytesFromIntegerNetwork(Port);
            XorPort(portBytes, TransactionId);
            bc.AddRange(portBytes);
            byte[] ipAddressBytes;
            try
            {
                ipAddressBytes = LocalNetwork.GetAddressBytes(IPAddress);
            }
            catch (Exception)
            {
                if (addressType == AddressType.IPv4)
                {
                    ipAddressBytes = BlankIPv4AddressBytes;
                }
                else
                {
                    ipAddressBytes = BlankIPv6AddressBytes;
                }
            }
            // The address bytes, including a blank fallback, are XORed just before being appended
            // after the port bytes.
            XorIPAddress(ipAddressBytes, TransactionId);
            bc.AddRange(ipAddressBytes);
            return bc.ToArray();
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("XOR-MAPPED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
