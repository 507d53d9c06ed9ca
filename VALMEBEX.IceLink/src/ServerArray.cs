using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an array of TURN servers.
    /// </summary>
    public class ServerArray : Dynamic
    {
        /// <summary>
        /// TCP is disabled by default.
        /// </summary>
        public ServerArray()
            : this(false)
        {
        }

        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public ServerArray(bool tcpEnabled)
        {
            _TcpEnabled = tcpEnabled;
        }

        private Server[] _Servers;
        /// <summary>
        /// Gets the servers.
        /// </summary>
        public Server[] Servers
        {
            get
            {
                return _Servers;
            }
        }

        /// <summary>
        /// Fixed at construction and passed to each Server created by Start.
        /// </summary>
        private bool _TcpEnabled;
        public bool TcpEnabled
        {
            get
            {
                return _TcpEnabled;
            }
        }

        private string _PublicIPAddress;
        /// <summary>
        /// Gets or sets the public IP address.
        /// </summary>
        public string PublicIPAddress
        {
            get
            {
                return _PublicIPAddress;
            }
            // The value is pushed to servers that are already running so they stay consistent.
            // Servers started later pick it up in Start.
            set
            {
                _PublicIPAddress = value;
                Server[] servers = _Servers;
                if (servers != null)
                {
                    foreach (Server server in servers)
                    {
                        server.PublicIPAddress = value;
                    }
                }
            }
        }

        /// <summary>
        /// Starts listening for incoming TURN connections.
        /// </summary>
        public void Start()
        {
            // Throws when no local address is found rather than starting with nothing.
            string[] ipAddresses = LocalNetwork.GetIPAddresses(false, true);
            if (ipAddresses == null || ipAddresses.Length == 0)
            {
                throw new Exception("Local IP address could not be determined.");
            }
            Start(ipAddresses);
        }

        /// <summary>
        /// Starts listening for incoming TURN connections.
        /// </summary>
        public void Start(string[] ipAddresses)
        {
            // Uses the default port 3478 on every address.
            Start(ipAddresses, 3478);
        }

        /// <summary>
        /// Starts listening for incoming TURN connections.
        /// </summary>
        public void Start(string[] ipAddresses, int port)
        {
            // build list of servers
            List<Server> servers = new List<Server>();
            // A server is started per address. If one Start throws, the servers started before it
            // are stopped before the exception is rethrown.
            foreach (string ipAddress in ipAddresses)
            {
                Server server = new Server(TcpEnabled);
                // Copied before Start so each server knows the public address from the outset.
                server.PublicIPAddress = PublicIPAddress;
                try
                {
                    server.Start(ipAddress, port);
                }
                catch
                {
                    foreach (Server started in servers)
                    {
                        started.Stop();
                    }
                    throw;
                }
                servers.Add(server);
            }

            // save in an array
            _Servers = servers.ToArray();
        }

        /// <summary>
        /// Stops listening for incoming TURN connections.
        /// </summary>
        public void Stop()
        {
            // stop each one
            if (Servers != null)
            {
                // Servers can be null when Start was never called, so Stop is a no-op then.
                foreach (Server server in Servers)
                {
                    server.Stop();
                }
            }

            // remove them
            _Servers = null;
        }
    }
}
