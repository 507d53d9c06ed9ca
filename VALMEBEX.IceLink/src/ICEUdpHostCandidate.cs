/*
 * Represents a local host ICE candidate bound to either a real UdpSocket or a VirtualUdpSocket.
 * The socket-based constructor creates a message broker over that socket, connects the broker's
 * send and receive callbacks to private handlers, and starts it. The handlers forward to the
 * candidate's own OnSendRequest, OnSendResponse, OnSTUNRequest, OnSTUNResponse and OnData
 * callbacks. Traffic the broker flags as relayed is reported against RelayedCandidate instead of
 * this candidate. Close stops the broker and then closes whichever socket was supplied.
 */
namespace VALMEBEX.IceLink
{
    internal class ICEUdpHostCandidate : ICEUdpCandidate
    {
        #region Fields

        /// <summary>
        /// Backing value for LocalPreference, kept here so the setter can also push it to the
        /// broker and recompute the priority.
        /// </summary>
        private int _LocalPreference = 0;

        #endregion

        #region Constructors

        /// <summary>
        /// At least one of socket and virtualSocket must be non-null, because the base call reads
        /// an address from one of them before the body runs. When socket is given, its local
        /// address and port become the candidate address; otherwise the virtual socket's are used.
        /// </summary>
        public ICEUdpHostCandidate(UdpSocket socket, VirtualUdpSocket virtualSocket, int componentId, string sdpMediaType, int mediaStreamIndex, long adapterSpeed, string mask, StreamProtocol protocol)
            : base((socket == null) ? virtualSocket.LocalIPAddress : socket.LocalIPAddress, (socket == null) ? virtualSocket.LocalPort : socket.LocalPort, componentId, sdpMediaType, mediaStreamIndex)
        {
            Protocol = protocol;
            Socket = socket;
            VirtualSocket = virtualSocket;
            AdapterSpeed = adapterSpeed;
            Mask = mask;
            UpdateFromBaseCandidate(this);

            // start listener
            MessageBroker = new ICEUdpMessageBroker(socket, virtualSocket, protocol);
            // Callbacks are assigned before Start is called, so they are in place when the broker
            // begins dispatching.
            MessageBroker.OnSendRequest = new SingleAction<ICESendRequestArgs>(ProcessSendRequest);
            MessageBroker.OnSendResponse = new SingleAction<ICESendResponseArgs>(ProcessSendResponse);
            MessageBroker.OnSTUNRequest = new Action4<STUNMessage, TransportAddress, bool, int>(ProcessSTUNRequest);
            MessageBroker.OnSTUNResponse = new Action4<STUNMessage, TransportAddress, bool, int>(ProcessSTUNResponse);
            MessageBroker.OnData = new Action4<byte[], TransportAddress, bool, int>(ProcessData);
            MessageBroker.Start();
        }

        /// <summary>
        /// Builds a candidate from an address and port alone: no socket is stored and no broker is
        /// created or started here.
        /// </summary>
        public ICEUdpHostCandidate(string ipAddress, int port, int componentId, string sdpMediaType, int mediaStreamIndex)
            : base(ipAddress, port, componentId, sdpMediaType, mediaStreamIndex)
        {
            UpdateFromBaseCandidate(this);
        }

        #endregion

        #region Properties

        internal StreamProtocol Protocol { get; private set; }

        /// <summary>
        /// A host candidate is not learned from a server, so it reports no server address.
        /// </summary>
        public override TransportAddress GetServerAddress()
        {
            return null;
        }

        public VirtualUdpSocket VirtualSocket { get; private set; }

        public UdpSocket Socket { get; private set; }

        public long AdapterSpeed { get; set; }

        public string Mask { get; set; }

        /// <summary>
        /// The setter updates the stored field, then the broker's copy, then the candidate priority
        /// computed from the host type preference and this local preference. It dereferences
        /// MessageBroker, so it needs an instance that has a broker.
        /// </summary>
        public int LocalPreference
        {
            get { return _LocalPreference; }
            set
            {
                _LocalPreference = value;
                MessageBroker.LocalPreference = value;
                SetPriority(Candidate.HostTypePreference, _LocalPreference);
            }
        }

        public ICEUdpRelayedCandidate RelayedCandidate { get; set; }

        public ICEUdpPeerReflexiveCandidate PeerReflexiveCandidate { get; set; }

        public ICEUdpServerReflexiveCandidate ServerReflexiveCandidate { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The broker is stopped before the socket is closed. The real socket takes precedence, so
        /// the virtual socket is closed only when no UdpSocket was given.
        /// </summary>
        public void Close()
        {
            MessageBroker.Stop();

            if (Socket != null)
            {
                Socket.Close();
            }
            else
            {
                VirtualSocket.Close();
            }
        }

        private void ProcessSendRequest(ICESendRequestArgs sendRequestArgs)
        {
            OnSendRequest(sendRequestArgs);
        }

        private void ProcessSendResponse(ICESendResponseArgs sendResponseArgs)
        {
            OnSendResponse(sendResponseArgs);
        }

        /// <summary>
        /// A nonzero discard count is logged as a warning before dispatch. For traffic that arrived
        /// through the relay, RelayedCandidate is reported as the receiving candidate; otherwise
        /// this host candidate is. The relayed flag is passed on as well.
        /// </summary>
        private void ProcessSTUNRequest(STUNMessage request, TransportAddress remoteAddress, bool relayed, int discardedPacketCount)
        {
            if (discardedPacketCount > 0)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("{0} packets discarded while receiving peer check request for {1} stream.", discardedPacketCount.ToString(), SdpMediaType);
                }
            }
            var candidate = (relayed) ? (ICECandidate)RelayedCandidate : this;
            OnSTUNRequest(request, candidate, remoteAddress, relayed);
        }

        /// <summary>
        /// Routes the same way as ProcessSTUNRequest, except that the relayed flag is not forwarded
        /// to OnSTUNResponse.
        /// </summary>
        private void ProcessSTUNResponse(STUNMessage response, TransportAddress remoteAddress, bool relayed, int discardedPacketCount)
        {
            if (discardedPacketCount > 0)
            {
                if (Log.IsWarnEnabled)
                {
                    Log.WarnFormat("{0} packets discarded while receiving peer check response for {1} stream.", discardedPacketCount.ToString(), SdpMediaType);
                }
            }
            var candidate = (relayed) ? (ICECandidate)RelayedCandidate : this;
            OnSTUNResponse(response, candidate, remoteAddress);
        }

        /// <summary>
        /// Packets discarded while receiving media data are logged only at debug level, unlike the
        /// warnings used for STUN traffic. The candidate is chosen by the relayed flag, as for STUN
        /// messages.
        /// </summary>
        private void ProcessData(byte[] data, TransportAddress remoteAddress, bool relayed, int discardedPacketCount)
        {
            if (discardedPacketCount > 0)
            {
                if (Log.IsDebugEnabled)
                {
                    Log.DebugFormat("{0} packets discarded while receiving data for {1} stream.", discardedPacketCount.ToString(), SdpMediaType);
                }
            }
            var candidate = (relayed) ? (ICECandidate)RelayedCandidate : this;
            OnData(data, candidate, remoteAddress);
        }

        #endregion
    }
}
