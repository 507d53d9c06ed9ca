/*
 * Exposes fields of a STUN refresh exchange as properties. Username, realm, nonce and lifetime
 * live on the request message, while TimeToExpiry and Success are read from the response. Absent
 * attributes read as null for the strings and -1 for the two lifetimes. A missing response gives
 * -1 for TimeToExpiry and false for Success. Setters change the request in place.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An Interactive Connectivity Establishment (ICE) refresh request or response.
    /// </summary>
    public class RefreshInfo
    {
        private STUNMessage Request;
        /// <summary>
        /// Null when the object is built from a request alone, which makes TimeToExpiry -1 and
        /// Success false.
        /// </summary>
        private STUNMessage Response;

        internal RefreshInfo(STUNMessage request)
            : this(request, null)
        {

        }

        internal RefreshInfo(STUNMessage request, STUNMessage response)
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
        /// The allocation lifetime.
        /// </summary>
        public int Lifetime
        {
            get
            {
                var lifetimeAttribute = Request.GetLifetime();
                if (lifetimeAttribute == null)
                {
                    // -1 means the request has no lifetime attribute.
                    return -1;
                }
                return lifetimeAttribute.Lifetime;
            }
            set
            {
                // Zero and positive values set the attribute, so 0 is stored as a lifetime of 0.
                // Any negative value, such as -1, removes the attribute, and reading back then
                // gives -1.
                if (value >= 0)
                {
                    Request.SetLifetime(new STUNLifetimeAttribute(value));
                }
                else
                {
                    Request.SetLifetime(null);
                }
            }
        }

        /// <summary>
        /// The time until the allocation expires.
        /// </summary>
        public int TimeToExpiry
        {
            get
            {
                if (Response == null)
                {
                    return -1;
                }
                // Reads the lifetime from the response, not the request, so it can differ from
                // Lifetime.
                var lifetimeAttribute = Response.GetLifetime();
                if (lifetimeAttribute == null)
                {
                    return -1;
                }
                return lifetimeAttribute.Lifetime;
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
                // True only when a response exists and its type is a success response.
                return Response.MessageType == STUNMessageType.SuccessResponse;
            }
        }
    }
}
