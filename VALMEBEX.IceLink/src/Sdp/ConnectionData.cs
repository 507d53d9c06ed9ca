using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The connection data field (c).
    /// </summary>
    public class ConnectionData
    {
        /// <summary>
        /// The network type (e.g. "IN" for Internet).
        /// </summary>
        public string NetworkType { get; set; }

        /// <summary>
        /// The address type (e.g. "IP4" for IPv4).
        /// </summary>
        public string AddressType { get; set; }

        /// <summary>
        /// The connection address (e.g. "192.168.0.1").
        /// </summary>
        public string ConnectionAddress { get; set; }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="connectionAddress">The connection address (e.g. "192.168.0.1").</param>
        public ConnectionData(string connectionAddress)
            : base()
        {
            if (connectionAddress == null)
            {
                throw new Exception("connectionAddress cannot be null.");
            }

            Update(connectionAddress);
        }

        /// <summary>
        /// Updates the address.
        /// </summary>
        /// <param name="connectionAddress">The connection address (e.g. "192.168.0.1").</param>
        public void Update(string connectionAddress)
        {
            NetworkType = Sdp.NetworkType.Internet;
            // The address type is recomputed from the address on every update, replacing any value
            // set earlier.
            AddressType = Sdp.AddressType.GetAddressTypeForAddress(connectionAddress);
            ConnectionAddress = connectionAddress;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("c=");
            sb.Append(NetworkType);
            sb.Append(" ");
            sb.Append(AddressType);
            sb.Append(" ");
            sb.Append(ConnectionAddress);
            return sb.ToString();
        }

        public static ConnectionData Parse(string s)
        {
            // Drops the two-character "c=" prefix; the rest must hold three space-separated fields
            // or indexing throws.
            s = s.Substring(2);

            string[] segments = s.Split(' ');

            // The constructor derives network and address types from the address, then the parsed
            // fields overwrite them so the text as received is kept.
            var connectionData = new ConnectionData(segments[2]);
            connectionData.NetworkType = segments[0];
            connectionData.AddressType = segments[1];

            return connectionData;
        }
    }
}
