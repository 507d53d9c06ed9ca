using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The standard 'connection data' field in an SDP message body.
    /// </summary>
    public class SDPConnectionData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SDPConnectionData"/> class.
        /// </summary>
        /// <param name="connectionAddress">The connection address.</param>
        public SDPConnectionData(string connectionAddress)
        {
            // A null address is rejected here because Update would otherwise derive an address
            // type from null.
            if (connectionAddress == null)
                throw new Exception("connectionAddress cannot be null.");

            // Update sets all three fields together, so the network type is always Internet after
            // construction.
            Update(connectionAddress);
        }

        /// <summary>
        /// Gets or sets the network type (currently only Internet is specified). 
        /// </summary>
        /// <value>
        ///   The network type.
        /// </value>
        public string NetworkType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the type of the unicast connection address (IP4 or IP6).
        /// </summary>
        /// <value>
        ///   The type of the address.
        /// </value>
        public string AddressType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the connection address.
        /// </summary>
        /// <value>
        /// The connection address.
        /// </value>
        public string ConnectionAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Updates the specified unicast address.
        /// </summary>
        /// <param name="connectionAddress">The connection address.</param>
        public void Update(string connectionAddress)
        {
            // Update always resets the network type to Internet and re-derives the address type,
            // discarding any values set by Parse.
            NetworkType = SDPNetworkType.Internet;
            AddressType = SDPAddressType.GetAddressTypeForAddress(connectionAddress);
            ConnectionAddress = connectionAddress;
        }

        /// <summary>
        /// Returns string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("c=");
            sb.Append(NetworkType); sb.Append(" ");
            sb.Append(AddressType); sb.Append(" ");
            sb.Append(ConnectionAddress);
            return sb.ToString();
        }

        /// <summary>
        /// Parses the specified string.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static SDPConnectionData Parse(string s)
        {
            // Strip "c=".
            s = s.Substring(2);

            // Expects exactly "nettype addrtype address" separated by single spaces; fewer than
            // three parts throws an index exception, and extra spaces shift the fields.
            string[] parts = s.Split(' ');
            string connectionAddress = parts[2];
            // The parsed network and address types overwrite the ones the constructor derived, so
            // the text's values win over the derived ones.
            return new SDPConnectionData(connectionAddress) { NetworkType = parts[0], AddressType = parts[1] };
        }
    }
}
