using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The family of an IP address.
    /// </summary>
    public enum AddressType
    {
        /// <summary>
        /// Not an IP address.
        /// </summary>
        Unknown = 0,
        IPv4 = 1,
        IPv6 = 2
    }

    /// <summary>
    /// Local network interfaces and address conversions.
    /// </summary>
    public static class LocalNetwork
    {
        /// <summary>
        /// Gets the family of an IP address; Unknown for a host name, null or empty text.
        /// </summary>
        public static AddressType GetAddressType(string ipAddress)
        {
            System.Net.IPAddress address;
            var text = TransportAddress.SanitizeIPAddress(ipAddress);
            if (string.IsNullOrEmpty(text) || !System.Net.IPAddress.TryParse(text, out address))
            {
                return AddressType.Unknown;
            }
            return address.AddressFamily == AddressFamily.InterNetworkV6 ? AddressType.IPv6 : AddressType.IPv4;
        }

        /// <summary>
        /// Gets the network-order bytes of an IP address (4 or 16), or null if it is not one.
        /// </summary>
        public static byte[] GetAddressBytes(string ipAddress)
        {
            System.Net.IPAddress address;
            var text = TransportAddress.SanitizeIPAddress(ipAddress);
            if (string.IsNullOrEmpty(text) || !System.Net.IPAddress.TryParse(text, out address))
            {
                return null;
            }
            return address.GetAddressBytes();
        }

        /// <summary>
        /// Gets the text form of an IP address from its 4 or 16 network-order bytes.
        /// </summary>
        public static string GetAddress(byte[] ipAddressBytes)
        {
            if (ipAddressBytes == null || (ipAddressBytes.Length != 4 && ipAddressBytes.Length != 16))
            {
                return null;
            }
            return new System.Net.IPAddress(ipAddressBytes).ToString();
        }

        /// <summary>
        /// Gets the unicast addresses of the interfaces that are up, of one family, with their
        /// masks and adapter speeds. Loopback interfaces and IPv6 link-local addresses are left out.
        /// </summary>
        internal static ICELocalAddress[] GetLocalAddresses(AddressType addressType)
        {
            var result = new List<ICELocalAddress>();
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                long speed = 0;
                try
                {
                    speed = networkInterface.Speed;
                }
                catch (Exception)
                {
                    // Some platforms cannot report a speed.
                }
                foreach (var unicast in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (System.Net.IPAddress.IsLoopback(address))
                    {
                        continue;
                    }
                    if (addressType == AddressType.IPv4 && address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var mask = unicast.IPv4Mask;
                        result.Add(new ICELocalAddress(address.ToString(), mask == null ? "255.255.255.255" : mask.ToString(), speed));
                    }
                    else if (addressType == AddressType.IPv6 && address.AddressFamily == AddressFamily.InterNetworkV6 && !address.IsIPv6LinkLocal)
                    {
                        result.Add(new ICELocalAddress(address.ToString(), GetIPv6Mask(unicast), speed));
                    }
                }
            }
            return result.ToArray();
        }

        private static string GetIPv6Mask(UnicastIPAddressInformation unicast)
        {
            var prefixLength = 64;
            try
            {
                prefixLength = unicast.PrefixLength;
            }
            catch (Exception)
            {
                // Not every platform reports a prefix length; /64 is the usual one.
            }
            var mask = new byte[16];
            for (var i = 0; i < 16; i++)
            {
                var bits = Math.Max(0, Math.Min(8, prefixLength - i * 8));
                mask[i] = (byte)(0xFF << (8 - bits));
            }
            return new System.Net.IPAddress(mask).ToString();
        }
    }
}
