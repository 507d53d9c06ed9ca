using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Represents network address types.
    /// 
    public static class AddressType
    {
        /// 
        /// Gets a value indicating that the network type is IP4.
        /// 
        /// 
        /// The address type.
        /// 
        public static string IP4
        {
            get
            {
                return "IP4";
            }
        }

        /// 
        /// Gets a value indicating that the network type is IP6.
        /// 
        /// 
        /// The address type.
        /// 
        public static string IP6
        {
            get
            {
                return "IP6";
            }
        }

        /// <summary>
        /// Maps the library's own address family onto the SDP tokens "IP4" and "IP6".
        /// </summary>
        public static string GetAddressTypeForAddress(string ipAddress)
        {
            VALMEBEX.IceLink.AddressType addressType = LocalNetwork.GetAddressType(ipAddress);
            switch (addressType)
            {
                case VALMEBEX.IceLink.AddressType.IPv4:
                    return IP4;
                case VALMEBEX.IceLink.AddressType.IPv6:
                    return IP6;
                // Any other address family, for example an unparsable address, throws instead of
                // defaulting to IP4.
                default:
                    throw new Exception("Only IPv4 and IPv6 addresses are supported by SDP.");
            }
        }
    }
}
