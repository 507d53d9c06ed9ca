using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The RTCP port and address of a media stream ("a=rtcp:port [nettype addrtype address]").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc3605#section-2.1">RFC 3605 Section 2.1</a> for more information.
    /// Media attribute.
    /// </remarks>
    public class SDPRtcpAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates an RTCP attribute with a port only.
        /// </summary>
        /// <param name="port">The port.</param>
        public SDPRtcpAttribute(int port)
        {
            Port = port;
        }

        /// <summary>
        /// Creates an RTCP attribute.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="connectionAddress">The connection address.</param>
        public SDPRtcpAttribute(int port, string connectionAddress)
        {
            Update(port, connectionAddress);
        }

        /// <summary>
        /// Gets the port.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Gets the network type ("IN"), or null with no address.
        /// </summary>
        public string NetworkType { get; private set; }

        /// <summary>
        /// Gets the address type ("IP4" or "IP6"), or null with no address.
        /// </summary>
        public string AddressType { get; private set; }

        /// <summary>
        /// Gets the connection address, or null.
        /// </summary>
        public string ConnectionAddress { get; private set; }

        /// <summary>
        /// Updates the port and address; the network and address types follow the address.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="connectionAddress">The connection address.</param>
        public void Update(int port, string connectionAddress)
        {
            SDPConnectionData connectionData = new SDPConnectionData(connectionAddress);
            Port = port;
            NetworkType = connectionData.NetworkType;
            AddressType = connectionData.AddressType;
            ConnectionAddress = connectionData.ConnectionAddress;
        }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPRtcpAttribute FromValue(string value)
        {
            string[] parts = value.Split(' ');
            SDPRtcpAttribute attribute = new SDPRtcpAttribute(ParseAssistant.ParseIntegerValue(parts[0]));
            if (parts.Length >= 4)
            {
                attribute.NetworkType = parts[1];
                attribute.AddressType = parts[2];
                attribute.ConnectionAddress = parts[3];
            }
            return attribute;
        }

        internal override string GetValue()
        {
            StringBuilder b = new StringBuilder();
            b.Append(Port.ToString());
            if (ConnectionAddress != null)
            {
                b.Append(" "); b.Append(NetworkType);
                b.Append(" "); b.Append(AddressType);
                b.Append(" "); b.Append(ConnectionAddress);
            }
            return b.ToString();
        }
    }
}
