using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A virtual network adapter: one IP address on a <see cref="VirtualNetwork"/>. Virtual sockets
    /// bound to the adapter send through its network and take their packets from its per-port
    /// delivery queues, so peers in one process can link without real sockets.
    /// </summary>
    public class VirtualAdapter
    {
        private Dictionary<int, Queue<VirtualPacket>> Deliveries = new Dictionary<int, Queue<VirtualPacket>>();
        private object DeliveriesLock = new object();

        /// <summary>
        /// Creates a VirtualAdapter and attaches it to a network.
        /// </summary>
        /// <param name="network">The network.</param>
        /// <param name="ipAddress">The IP address, unique on the network.</param>
        public VirtualAdapter(VirtualNetwork network, string ipAddress)
        {
            if (network == null)
            {
                throw new Exception("network cannot be null.");
            }
            if (ipAddress == null)
            {
                throw new Exception("ipAddress cannot be null.");
            }
            Network = network;
            IPAddress = ipAddress;
            network.AddAdapter(this);
        }

        /// <summary>
        /// The IP address.
        /// </summary>
        public string IPAddress { get; private set; }

        /// <summary>
        /// The network the adapter is attached to.
        /// </summary>
        public VirtualNetwork Network { get; private set; }

        /// <summary>
        /// Takes the oldest packet delivered to a port, or null if there is none.
        /// </summary>
        /// <param name="port">The local port.</param>
        public VirtualPacket GetDelivery(int port)
        {
            lock (DeliveriesLock)
            {
                Queue<VirtualPacket> queue;
                if (Deliveries.TryGetValue(port, out queue) && queue.Count > 0)
                {
                    return queue.Dequeue();
                }
                return null;
            }
        }

        internal void Deliver(VirtualPacket packet, int port)
        {
            lock (DeliveriesLock)
            {
                Queue<VirtualPacket> queue;
                if (!Deliveries.TryGetValue(port, out queue))
                {
                    queue = new Queue<VirtualPacket>();
                    Deliveries[port] = queue;
                }
                queue.Enqueue(packet);
            }
        }
    }

    /// <summary>
    /// A virtual network that carries packets between the virtual adapters attached to it.
    /// </summary>
    public class VirtualNetwork
    {
        private Dictionary<string, VirtualAdapter> Adapters = new Dictionary<string, VirtualAdapter>();
        private object AdaptersLock = new object();

        internal void AddAdapter(VirtualAdapter adapter)
        {
            lock (AdaptersLock)
            {
                if (Adapters.ContainsKey(adapter.IPAddress))
                {
                    throw new Exception(string.Format("A virtual adapter with IP address {0} is already on the network.", adapter.IPAddress));
                }
                Adapters[adapter.IPAddress] = adapter;
            }
        }

        /// <summary>
        /// Delivers a packet to the adapter with the given IP address. Packets for addresses with
        /// no adapter are dropped, as on a real network.
        /// </summary>
        /// <param name="packet">The packet.</param>
        /// <param name="ipAddress">The remote IP address.</param>
        /// <param name="port">The remote port.</param>
        public void Send(VirtualPacket packet, string ipAddress, int port)
        {
            VirtualAdapter adapter;
            lock (AdaptersLock)
            {
                Adapters.TryGetValue(ipAddress, out adapter);
            }
            if (adapter != null)
            {
                adapter.Deliver(packet, port);
            }
        }
    }
}
