namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a connection bind request.
    /// </summary>
    public class ConnectionBindInfo
    {
        private STUNMessage Request;
        private STUNMessage Response;

        internal ConnectionBindInfo(STUNMessage request)
            : this(request, null)
        {
        }

        internal ConnectionBindInfo(STUNMessage request, STUNMessage response)
        {
            Request = request;
            Response = response;
        }

        /// <summary>
        /// The connection ID used to bind to this TCP connection. Must be set.
        /// </summary>
        public long ConnectionId
        {
            // Returns -1 when the attribute has not been set.
            get
            {
                var attribute = Request.GetConnectionId();
                if (attribute == null)
                {
                    return -1L;
                }
                return attribute.ConnectionId;
            }
            set
            {
                // Each set replaces the connection ID attribute on the request itself.
                Request.SetConnectionId(new STUNConnectionIdAttribute(value));
            }
        }

        /// <summary>
        /// If <c>true</c>, the bind succeeded.
        /// </summary>
        public bool Success
        {
            // False when no response exists. Only a success response counts.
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
