using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides information about the network address of the SDP session description.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.7">RFC 4566 Section 5.7</a> for more information.
    /// </remarks>
    public static class SDPAddressType
    {
        /// <summary>
        /// IPv4.
        /// </summary>
        public static string IP4
        {
            get { return "IP4"; }
        }

        /// <summary>
        /// IPv6.
        /// </summary>
        public static string IP6
        {
            get { return "IP6"; }
        }

        /// <summary>
        /// Gets the default address type for the specified address.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <returns>The address type.</returns>
        public static string GetAddressTypeForAddress(string ipAddress)
        {
            // Any address type other than IPv4 or IPv6 falls to the default branch and throws
            // instead of returning null.
            AddressType netAddressType = LocalNetwork.GetAddressType(ipAddress);
            switch (netAddressType)
            {
                case AddressType.IPv4: return SDPAddressType.IP4;
                case AddressType.IPv6: return SDPAddressType.IP6;
                default: throw new Exception("Only IPv4 and IPv6 addresses are supported by SDP.");
            }
        }
    }
}
