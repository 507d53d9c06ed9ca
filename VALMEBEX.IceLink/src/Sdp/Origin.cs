using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents an origin.
    /// </summary>
    public class Origin
    {
        #region Properties

        /// <summary>
        /// Gets and sets the username.
        /// </summary>
        public string Username
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the session id.
        /// </summary>
        public long SessionId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the session version.
        /// </summary>
        public long SessionVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the network type.
        /// </summary>
        public string NetworkType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the address type.
        /// </summary>
        public string AddressType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets and sets the unicast address.
        /// </summary>
        public string UnicastAddress
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="Origin" />.
        /// </summary>
        /// <param name="unicastAddress">The unicast address.</param>
        public Origin(string unicastAddress)
            : this(unicastAddress, "-")
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Origin" />.
        /// </summary>
        /// <param name="unicastAddress">The unicast address.</param>
        /// <param name="username">The username.</param>
        public Origin(string unicastAddress, string username)
        {
            // The address must not be null, because its address type is worked out from it.
            if (unicastAddress == null)
            {
                throw new Exception("unicastAddress cannot be null.");
            }

            Username = username;
            // A new Origin gets a random session id and a version taken from the current Unix
            // time, so each new instance differs.
            SessionId = GenerateSessionId();
            SessionVersion = GenerateSessionVersion();
            NetworkType = Sdp.NetworkType.Internet;
            AddressType = Sdp.AddressType.GetAddressTypeForAddress(unicastAddress);
            UnicastAddress = unicastAddress;
        }

        #endregion

        #region Methods

        private long GenerateSessionId()
        {
            // A locked randomizer keeps this safe to call from more than one thread at once.
            return LockedRandomizer.NextLong();
        }

        private long GenerateSessionVersion()
        {
            return UnixTimestamp.UtcNow;
        }

        /// <summary>
        /// Converts this instance to a string.
        /// </summary>
        /// <returns>The string for this instance.</returns>
        public override string ToString()
        {
            StringBuilder data = new StringBuilder();
            // Writes six space-separated fields in the order that Parse reads them back.
            data.Append(Username);
            data.Append(" ");
            data.Append(SessionId.ToString());
            data.Append(" ");
            data.Append(SessionVersion.ToString());
            data.Append(" ");
            data.Append(NetworkType);
            data.Append(" ");
            data.Append(AddressType);
            data.Append(" ");
            data.Append(UnicastAddress);

            return data.ToString();
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Parses an origin from a string.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>The origin.</returns>
        public static Origin Parse(string s)
        {
            // Parse expects at least six space-separated fields, or reading values[5] fails. The
            // values set in the initializer replace the generated id, version and types.
            string[] values = s.Split(' ');
            string sUsername = values[0];
            // The address type from the text overrides the one the constructor worked out from the
            // address.
            return new Origin(values[5], sUsername)
            {
                SessionId = ParseAssistant.ParseLongValue(values[1]),
                SessionVersion = ParseAssistant.ParseLongValue(values[2]),
                NetworkType = values[3],
                AddressType = values[4]
            };
        }

        #endregion
    }
}
