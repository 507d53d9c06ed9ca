/*
 * Holds the plain address and port carried in a STUN MAPPED-ADDRESS attribute and converts them to
 * and from the attribute's value bytes. FromValueBytes parses received bytes into a new instance,
 * and GetValueBytes writes the same layout back. That layout is a zero byte, an address family
 * byte, a two-byte port in network order, then 4 or 16 address bytes. An address that cannot be
 * converted is replaced by the blank address of the same family, so conversion does not fail on
 * it.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN MAPPED-ADDRESS attribute.
    /// </summary>
    public class STUNMappedAddressAttribute : STUNAttribute
    {
        /// <summary>
        /// Used by FromValueBytes, which fills in Port and IPAddress after parsing.
        /// </summary>
        private STUNMappedAddressAttribute() { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        public STUNMappedAddressAttribute(string ipAddress, int port)
        {
            IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
            Port = port;
        }

        /// <summary>
        /// The IP address.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// The port.
        /// </summary>
        public int Port { get; set; }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNMappedAddressAttribute FromValueBytes(byte[] valueBytes)
        {
            var addressType = AddressType.Unknown;
            // Byte 1 holds the address family; byte 0 is not read.
            if (valueBytes[1] == STUNAddressFamily.IPv4)
            {
                addressType = AddressType.IPv4;
            }
            else if (valueBytes[1] == STUNAddressFamily.IPv6)
            {
                addressType = AddressType.IPv6;
            }
            // Any family other than IPv4 or IPv6 yields null instead of an attribute, so callers
            // must handle a null result.
            if (addressType == AddressType.Unknown)
            {
                // unknown address family
                return null;
            }
            // Bytes 2 and 3 are the port in network byte order; for example, 0x1F followed by 0x90
            // gives 8080.
            var port = BitAssistant.ToIntegerFromShortNetwork(valueBytes, 2);
            // The address starts at byte 4 and is 4 bytes for IPv4 or 16 for IPv6. An IPv4 value
            // therefore needs at least 8 bytes and an IPv6 value 20.
            var ipBytesLength = addressType == AddressType.IPv4 ? 4 : 16;
            var ipAddressBytes = BitAssistant.SubArray(valueBytes, 4, ipBytesLength);
            var ipAddress = string.Empty;
            try
            {
                ipAddress = TransportAddress.SanitizeIPAddress(LocalNetwork.GetAddress(ipAddressBytes));
            }
            catch (Exception)
            {
                // If the bytes cannot be turned into an address string, the blank address of the
                // parsed family is used and the attribute is still returned.
                if (addressType == AddressType.IPv4)
                {
                    ipAddress = BlankIPv4Address;
                }
                else
                {
                    ipAddress = BlankIPv6Address;
                }
            }
            return new STUNMappedAddressAttribute()
            {
                Port = port,
                IPAddress = ipAddress
            };
        }

        internal override byte[] GetValueBytes()
        {
            var bc = new ByteCollection();
            // Writes a leading zero byte and then the family byte, matching the positions
            // FromValueBytes reads.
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
            // The port is written as two bytes in network order, the inverse of
            // ToIntegerFromShortNetwork in FromValueBytes.
            var portBytes = BitAssistant.GetShortBytesFromIntegerNetwork(Port);
            bc.AddRange(portBytes);
            byte[] ipAddressBytes;
            try
            {
                ipAddressBytes = LocalNetwork.GetAddressBytes(IPAddress);
            }
            catch (Exception)
            {
                // An address that cannot be converted to bytes is written as the blank address
                // bytes chosen by the detected type.
                if (addressType == AddressType.IPv4)
                {
                    ipAddressBytes = BlankIPv4AddressBytes;
                }
                else
                {
                    ipAddressBytes = BlankIPv6AddressBytes;
                }
            }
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
            return string.Format("MAPPED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
