using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN ALTERNATE-SERVER attribute: the server a client should try instead. Its value has the
    /// MAPPED-ADDRESS format, so <see cref="STUNMappedAddressAttribute"/> reads and writes it.
    /// </summary>
    public class STUNAlternateServerAttribute : STUNAttribute
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        public STUNAlternateServerAttribute(string ipAddress, int port)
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
        /// <returns>The STUN attribute, or null for an unknown address family.</returns>
        public static STUNAlternateServerAttribute FromValueBytes(byte[] valueBytes)
        {
            var address = STUNMappedAddressAttribute.FromValueBytes(valueBytes);
            if (address == null)
            {
                return null;
            }
            return new STUNAlternateServerAttribute(address.IPAddress, address.Port);
        }

        internal override byte[] GetValueBytes()
        {
            return new STUNMappedAddressAttribute(IPAddress, Port).GetValueBytes();
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("ALTERNATE-SERVER {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
