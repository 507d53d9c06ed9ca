/*
 * Holds two small data holders: a start/stop range, and an array of managed sockets paired with
 * one ICE server.
 */
using VALMEBEX.IceLink.Resiprocate;

namespace VALMEBEX.IceLink.Ice
{
    /// <summary>
    /// Start and Stop are stored as given; nothing here checks their order.
    /// </summary>
    internal class PreferenceSpeedBlock {
        public int Start
        {
            get;
            set;
        }

        public int Stop
        {
            get;
            set;
        }

        public PreferenceSpeedBlock(int start, int stop)
        {
            Start = start;
            Stop = stop;
        }
    }

    internal class SocketsServerPair
    {
        public ManagedSocket[] Sockets
        {
            get;
            private set;
        }

        public IceServer Server
        {
            get;
            private set;
        }

        public SocketsServerPair(ManagedSocket[] sockets, IceServer server)
        {
            Sockets = sockets;
            Server = server;
        }
    }
}
