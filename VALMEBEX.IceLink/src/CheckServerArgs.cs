using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Defines arguments for checking STUN/TURN servers.
    /// </summary>
    public class CheckServerArgs : Dynamic
    {
        /// <summary>
        /// Creates an instance of CheckServerArgs from the specified parameters.
        /// </summary>
        /// <param name="serverIPAddress">The server IP address.</param>
        /// <param name="serverPort">The server port.</param>
        public CheckServerArgs(string serverIPAddress, int serverPort)
        {
            // The address and port are stored as given, with no validation; a null or malformed
            // address is only noticed by Ipv6 or by the code that runs the check.
            ServerIPAddress = serverIPAddress;
            ServerPort = serverPort;
            // The default timeout is 5000 milliseconds, that is 5 seconds; callers may override it
            // after construction.
            Timeout = 5000;
        }

        /// <summary>
        /// Gets or sets the server IP address.
        /// </summary>
        public string ServerIPAddress
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        public int ServerPort
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the ICE TURN username.
        /// </summary>
        public string RelayUsername
        {
            // Username, password and realm stay null unless the caller sets them.
            get; set;
        }

        /// <summary>
        /// Gets or sets the ICE TURN password.
        /// </summary>
        public string RelayPassword
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the ICE TURN realm.
        /// </summary>
        public string RelayRealm
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the timeout, in milliseconds.
        /// </summary>
        public int Timeout
        {
            get; set;
        }

        /// <summary>
        /// Gets whether the server IP address is an IPv6 address.
        /// </summary>
        public bool Ipv6
        {
            get
            {
                // The property is computed on each read, so it follows any later change to
                // ServerIPAddress instead of being fixed at construction.
                string ipAddress = ServerIPAddress;
                if (string.IsNullOrEmpty(ipAddress))
                {
                    // A null or empty address is reported as not IPv6 rather than being passed to
                    // LocalNetwork.GetAddressType.
                    return false;
                }
                // Only an address that LocalNetwork classifies as IPv6 yields true; IPv4 and any
                // other classification yield false.
                return LocalNetwork.GetAddressType(ipAddress) == AddressType.IPv6;
            }
        }

        /// <summary>
        /// The callback to invoke when the check completes successfully.
        /// </summary>
        public SingleAction<CheckServerSuccessArgs> OnSuccess
        {
            get; set;
        }

        /// <summary>
        /// The callback to invoke when the check fails.
        /// </summary>
        public SingleAction<CheckServerFailureArgs> OnFailure
        {
            get; set;
        }
    }

    /// <summary>
    /// Defines success arguments for checking STUN/TURN servers.
    /// </summary>
    public class CheckServerSuccessArgs : Dynamic
    {
        /// <summary>
        /// Creates an instance of CheckServerSuccessArgs.
        /// </summary>
        public CheckServerSuccessArgs()
        {
        }

        /// <summary>
        /// Gets the server IP address.
        /// </summary>
        public string ServerIPAddress
        {
            // The setter is internal, so only code in this assembly fills in the result; callers
            // outside it can only read the values.
            get; internal set;
        }

        /// <summary>
        /// Gets the server port.
        /// </summary>
        public int ServerPort
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the ICE TURN username.
        /// </summary>
        public string RelayUsername
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the ICE TURN password.
        /// </summary>
        public string RelayPassword
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the ICE TURN realm.
        /// </summary>
        public string RelayRealm
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the timeout, in milliseconds.
        /// </summary>
        public int Timeout
        {
            get; internal set;
        }

        /// <summary>
        /// The public IP address.
        /// </summary>
        public string PublicIPAddress
        {
            // This holds the public address and port that the server reports for this client, not
            // the server's own address.
            get; internal set;
        }

        /// <summary>
        /// The public port.
        /// </summary>
        public int PublicPort
        {
            get; internal set;
        }
    }

    /// <summary>
    /// Defines failure arguments for checking STUN/TURN servers.
    /// </summary>
    public class CheckServerFailureArgs : Dynamic
    {
        /// <summary>
        /// Creates an instance of CheckServerFailureArgs.
        /// </summary>
        public CheckServerFailureArgs()
        {
        }

        /// <summary>
        /// Gets the server IP address.
        /// </summary>
        public string ServerIPAddress
        {
            // The request fields are repeated here so a failure handler can tell which server and
            // settings failed without holding on to the original CheckServerArgs.
            get; internal set;
        }

        /// <summary>
        /// Gets the server port.
        /// </summary>
        public int ServerPort
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the ICE TURN username.
        /// </summary>
        public string RelayUsername
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the ICE TURN password.
        /// </summary>
        public string RelayPassword
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the ICE TURN realm.
        /// </summary>
        public string RelayRealm
        {
            get; internal set;
        }

        /// <summary>
        /// Gets the timeout, in milliseconds.
        /// </summary>
        public int Timeout
        {
            get; internal set;
        }

        /// <summary>
        /// The exception.
        /// </summary>
        public Exception Exception
        {
            // This holds the error that ended the check; the result type has no public address or
            // port.
            get; internal set;
        }
    }
}
