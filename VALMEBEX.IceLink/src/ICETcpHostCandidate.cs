/*
 * Makes a host candidate for one real or virtual TCP socket and builds a message broker over that
 * same socket. When the real socket is present, its local address and port are what the candidate
 * advertises, and the virtual socket's are used otherwise. The broker's five callbacks pass
 * through private handlers. For inbound traffic, those handlers pick the local candidate from the
 * relayed flag (this candidate or RelayedCandidate) and forward to the inherited On handlers.
 * Setting LocalPreference also updates the broker and recomputes the candidate's priority.
 */
namespace VALMEBEX.IceLink
{
    internal class ICETcpHostCandidate : ICETcpCandidate
    {
        private int _LocalPreference;

        /// <summary>
        /// If socket is non-null it supplies the local address and port, and virtualSocket only
        /// reaches the broker; otherwise virtualSocket supplies them.
        /// </summary>
        public ICETcpHostCandidate(TcpSocket socket, VirtualTcpSocket virtualSocket, int componentId, string sdpMediaType, int mediaStreamIndex, long adapterSpeed, StreamProtocol protocol)
            : base((socket == null) ? virtualSocket.LocalIPAddress : socket.LocalIPAddress,
            (socket == null) ? virtualSocket.LocalPort : socket.LocalPort,
            componentId, sdpMediaType, mediaStreamIndex)
        {
            this.Protocol = protocol;
            this.Socket = socket;
            this.VirtualSocket = virtualSocket;
            this.AdapterSpeed = adapterSpeed;

            // The candidate is passed in as its own base candidate.
            this.UpdateFromBaseCandidate(this);

            // The broker gets the same socket pair and protocol, so it sends and receives on the
            // socket whose address this candidate advertises.
            this.MessageBroker = new ICETcpMessageBroker(socket, virtualSocket, protocol);
            this.MessageBroker.OnSendRequest = new SingleAction<ICESendRequestArgs>(this.ProcessSendRequest);
            this.MessageBroker.OnSendResponse = new SingleAction<ICESendResponseArgs>(this.ProcessSendResponse);
            this.MessageBroker.OnSTUNRequest = new Action3<STUNMessage, TransportAddress, bool>(this.ProcessSTUNRequest);
            this.MessageBroker.OnSTUNResponse = new Action3<STUNMessage, TransportAddress, bool>(this.ProcessSTUNResponse);
            this.MessageBroker.OnData = new Action3<byte[], TransportAddress, bool>(this.ProcessData);
        }
        /// <summary>
        /// Address-only form: it stores no socket, builds no broker and leaves Protocol,
        /// AdapterSpeed and RelayedCandidate at their defaults.
        /// </summary>
        public ICETcpHostCandidate(string ipAddress, int port, int componentId, string sdpMediaType, int mediaStreamIndex)
            : base(ipAddress, port, componentId, sdpMediaType, mediaStreamIndex)
        {
            this.UpdateFromBaseCandidate(this);
        }

        internal StreamProtocol Protocol { get; private set; }

        /// <summary>
        /// A host candidate has no server address, so null is returned.
        /// </summary>
        public override TransportAddress GetServerAddress()
        {
            return null;
        }

        public VirtualTcpSocket VirtualSocket { get; private set; }

        public TcpSocket Socket { get; private set; }

        public long AdapterSpeed { get; set; }

        public int LocalPreference
        {
            get
            {
                return this._LocalPreference;
            }
            set
            {
                this._LocalPreference = value;
                this.MessageBroker.LocalPreference = value;
                this.SetPriority(Candidate.HostTypePreference, this._LocalPreference);
            }
        }

        /// <summary>
        /// Becomes the local candidate for STUN messages and data the broker marks as relayed.
        /// </summary>
        public ICETcpRelayedCandidate RelayedCandidate { get; set; }

        private void ProcessSendRequest(ICESendRequestArgs sendRequestArgs)
        {
            this.OnSendRequest(sendRequestArgs);
        }
        private void ProcessSendResponse(ICESendResponseArgs sendResponseArgs)
        {
            this.OnSendResponse(sendResponseArgs);
        }
        private void ProcessSTUNRequest(STUNMessage request, TransportAddress remoteAddress, bool relayed)
        {
            // Relayed traffic is attributed to RelayedCandidate, so it must be assigned before
            // relayed messages arrive.
            ICECandidate localCandidate = (relayed) ? (ICECandidate)this.RelayedCandidate : (ICECandidate)this;
            this.OnSTUNRequest(request, localCandidate, remoteAddress, relayed);
        }
        private void ProcessSTUNResponse(STUNMessage response, TransportAddress remoteAddress, bool relayed)
        {
            ICECandidate localCandidate = (relayed) ? (ICECandidate)this.RelayedCandidate : (ICECandidate)this;
            // Unlike the request path, the relayed flag is not passed on; the caller sees it only
            // through which candidate is given.
            this.OnSTUNResponse(response, localCandidate, remoteAddress);
        }
        private void ProcessData(byte[] data, TransportAddress remoteAddress, bool relayed)
        {
            ICECandidate localCandidate = (relayed) ? (ICECandidate)this.RelayedCandidate : (ICECandidate)this;
            this.OnData(data, localCandidate, remoteAddress);
        }
    }
}
