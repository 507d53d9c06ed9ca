/*
 * Exposes fields of a STUN create-permission exchange as properties. Username, realm and nonce are
 * read from and written to attributes of the request message. Each reads as null when its
 * attribute is absent, and each setter replaces the attribute with a new one. The peer address is
 * read only from the request's XOR peer address attribute, and Success looks only at the response.
 * The request must be non-null, because every property other than Success dereferences it.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An Interactive Connectivity Establishment (ICE) create permission request or response.
    /// </summary>
    public class CreatePermissionInfo
    {
        /// <summary>
        /// The message that every property except Success reads or writes; setters change it in
        /// place.
        /// </summary>
        private STUNMessage Request;
        /// <summary>
        /// Null when the object is built from a request alone, in which case Success is false.
        /// </summary>
        private STUNMessage Response;

        internal CreatePermissionInfo(STUNMessage request)
            : this(request, null)
        {

        }

        internal CreatePermissionInfo(STUNMessage request, STUNMessage response)
        {
            Request = request;
            Response = response;
        }

        /// <summary>
        /// The username.
        /// </summary>
        public string Username
        {
            get
            {
                var usernameAttribute = Request.GetUsername();
                if (usernameAttribute == null)
                {
                    return null;
                }
                return usernameAttribute.Value;
            }
            set
            {
                Request.SetUsername(new STUNUsernameAttribute(value));
            }
        }

        /// <summary>
        /// The realm.
        /// </summary>
        public string Realm
        {
            get
            {
                var realmAttribute = Request.GetRealm();
                if (realmAttribute == null)
                {
                    return null;
                }
                return realmAttribute.Value;
            }
            set
            {
                Request.SetRealm(new STUNRealmAttribute(value));
            }
        }

        /// <summary>
        /// The nonce.
        /// </summary>
        public string Nonce
        {
            get
            {
                var nonceAttribute = Request.GetNonce();
                if (nonceAttribute == null)
                {
                    return null;
                }
                return nonceAttribute.Value;
            }
            set
            {
                Request.SetNonce(new STUNNonceAttribute(value));
            }
        }

        /// <summary>
        /// The peer address.
        /// </summary>
        public TransportAddress PeerAddress
        {
            get
            {
                var peerAddressAttribute = Request.GetXorPeerAddress();
                if (peerAddressAttribute == null)
                {
                    return null;
                }
                // Builds a new TransportAddress from the attribute's IP address and port on each
                // read.
                return new TransportAddress(peerAddressAttribute.IPAddress, peerAddressAttribute.Port);
            }
        }

        /// <summary>
        /// Whether or not the operation succeeded.
        /// </summary>
        public bool Success
        {
            get
            {
                if (Response == null)
                {
                    return false;
                }
                // True only for a success response; an error response or any other message type
                // gives false.
                return Response.MessageType == STUNMessageType.SuccessResponse;
            }
        }
    }
}
