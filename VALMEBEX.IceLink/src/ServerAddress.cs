namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a server endpoint.
    /// </summary>
    public class ServerAddress : TransportAddress
    {
        /// <summary>
        /// The first public IP address.
        /// </summary>
        public string PublicIPAddress
        {
            get
            {
                // Gives the first entry, or the default when the array is empty.
                return Utility.FirstOrDefault(PublicIPAddresses);
            }
        }

        /// <summary>
        /// The public IP addresses.
        /// </summary>
        public string[] PublicIPAddresses
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the ServerAddress class.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        public ServerAddress(string ipAddress, int port)
            : this(ipAddress, port, new string[0])
        {
        }

        /// <summary>
        /// Initializes a new instance of the ServerAddress class.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        public ServerAddress(string ipAddress, int port, string publicIPAddress)
            : this(ipAddress, port, publicIPAddress == null ? new string[0] : new string[] { publicIPAddress })
        {
        }

        /// <summary>
        /// Initializes a new instance of the ServerAddress class.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <param name="port">The port.</param>
        public ServerAddress(string ipAddress, int port, string[] publicIPAddresses)
            : base(ipAddress, port)
        {
            // The array is stored as passed and may be null when this overload is called directly.
            PublicIPAddresses = publicIPAddresses;
        }
    }
}
