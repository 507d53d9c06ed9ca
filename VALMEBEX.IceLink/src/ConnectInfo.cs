namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a connect request.
    /// </summary>
    public class ConnectInfo
    {
        /// <summary>
        /// Both properties read and write straight through to these messages, so a change to a
        /// property changes the message.
        /// </summary>
        private STUNMessage Request;
        private STUNMessage Response;

        internal ConnectInfo(STUNMessage request)
            : this(request, null)
        {
        }

        internal ConnectInfo(STUNMessage request, STUNMessage response)
        {
            Request = request;
            Response = response;
        }

        /// <summary>
        /// The peer address used to create the new TCP connection. Must be set.
        /// </summary>
        public TransportAddress PeerAddress
        {
            get
            {
                // The peer address is stored XOR-encoded in the request; the getter returns it
                // decoded.
                var xorPeerAddress = Request.GetXorPeerAddress();
                if (xorPeerAddress == null)
                {
                    return null;
                }
                return new TransportAddress(xorPeerAddress.IPAddress, xorPeerAddress.Port);
            }
            set
            {
                // The XOR encoding uses the request's transaction ID, so that ID must be set
                // before this setter runs. A null value throws.
                Request.SetXorPeerAddress(new STUNXorPeerAddressAttribute(value.IPAddress, value.Port, Request.TransactionId));
            }
        }

        /// <summary>
        /// The connection ID from the response, or -1 if there is none.
        /// </summary>
        public long ConnectionId
        {
            // -1 means either no response yet or a response with no connection ID attribute.
            get
            {
                if (Response == null)
                {
                    return -1L;
                }
                var attribute = Response.GetConnectionId();
                if (attribute == null)
                {
                    return -1L;
                }
                return attribute.ConnectionId;
            }
        }

        /// <summary>
        /// If <c>true</c>, the connect succeeded.
        /// </summary>
        public bool Success
        {
            // False until a response is attached. Any response other than a success response
            // counts as failure.
            get
            {
                if (Response == null)
                {
                    return false;
                }
                return Response.MessageType == STUNMessageType.SuccessResponse;
            }
        }
    }
}
