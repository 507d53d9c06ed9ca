/*
 * Immutable bundle of a keep-alive policy, a dead-stream timeout and a keep-alive interval, all
 * fixed at construction.
 */
using System.Net.Sockets;

namespace VALMEBEX.IceLink.Ice {
    internal class TransportOptions {
        public KeepAlivePolicy KeepAlivePolicy { get; private set; }
        public int DeadStreamTimeout { get; private set; }
        public int KeepAliveInterval { get; private set; }
        public TransportOptions(KeepAlivePolicy keepAlivePolicy, int deadStreamTimeout, int keepAliveInterval) {
            KeepAlivePolicy = keepAlivePolicy;
            DeadStreamTimeout = deadStreamTimeout;
            KeepAliveInterval = keepAliveInterval;
        }
    }
}
