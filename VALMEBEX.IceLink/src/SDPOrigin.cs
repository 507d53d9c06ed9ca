using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The standard 'origin' field in an SDP message body.
    /// </summary>
    public class SDPOrigin
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SDPOrigin"/> class.
        /// </summary>
        /// <param name="unicastAddress">The unicast address.</param>
        public SDPOrigin(string unicastAddress) : this(unicastAddress, "-")
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SDPOrigin"/> class.
        /// </summary>
        /// <param name="unicastAddress">The unicast address.</param>
        /// <param name="username">The username.</param>
        public SDPOrigin(string unicastAddress, string username)
        {
            // Username is not checked, so a null username is written as an empty token by
            // ToString.
            if (unicastAddress == null)
                throw new Exception("unicastAddress cannot be null.");

            Username = username;
            // Every new origin gets a random id and version; Parse replaces both with the parsed
            // values afterwards.
            SessionId = GenerateSessionId();
            SessionVersion = GenerateSessionVersion();
            Update(unicastAddress);
        }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>
        /// The username.
        /// </value>
        public string Username
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the session id.
        /// </summary>
        /// <value>
        /// The session id.
        /// </value>
        public long SessionId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the session version.
        /// </summary>
        /// <value>
        /// The session version.
        /// </value>
        public long SessionVersion
        {
            get;
            private set;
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
        /// Gets the unicast connection address.
        /// </summary>
        /// <value>
        /// The unicast address.
        /// </value>
        public string UnicastAddress
        {
            get;
            private set;
        }

        /// <summary>
        /// Updates the specified unicast address.
        /// </summary>
        /// <param name="unicastAddress">The unicast address.</param>
        public void Update(string unicastAddress)
        {
            // Calling Update keeps SessionId and SessionVersion unchanged; only the address fields
            // are replaced.
            NetworkType = SDPNetworkType.Internet;
            AddressType = SDPAddressType.GetAddressTypeForAddress(unicastAddress);
            UnicastAddress = unicastAddress;
        }

        private long GenerateSessionId()
        {
            return LockedRandomizer.NextLong();
        }

        private long GenerateSessionVersion()
        {
            // The version is drawn below Int32.MaxValue, so it stays positive and leaves room to
            // grow as a long.
            return LockedRandomizer.Next(Int32.MaxValue);
        }

        /// <summary>
        /// Returns string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Output has no "o=" prefix, unlike SDPConnectionData; Parse likewise expects the text
            // without it.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(Username); sb.Append(" ");
            sb.Append(SessionId.ToString()); sb.Append(" ");
            sb.Append(SessionVersion.ToString()); sb.Append(" ");
            sb.Append(NetworkType); sb.Append(" ");
            sb.Append(AddressType); sb.Append(" ");
            sb.Append(UnicastAddress);
            return sb.ToString();
        }

        /// <summary>
        /// Parses the specified string.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static SDPOrigin Parse(string s)
        {
            // Requires six space-separated fields in the order username, id, version, network
            // type, address type, address; a shorter line throws an index exception.
            string[] parts = s.Split(' ');
            string username = parts[0];
            string unicastAddress = parts[5];
            // Initializer values are assigned after the constructor runs, so the random id and
            // version are replaced by the parsed ones.
            return new SDPOrigin(unicastAddress, username) { SessionId = ParseAssistant.ParseLongValue(parts[1]), SessionVersion = ParseAssistant.ParseLongValue(parts[2]), NetworkType = parts[3], AddressType = parts[4] };
        }
    }
}
