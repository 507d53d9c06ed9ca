namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Indicates an unknown STUN error code.
    /// </summary>
    public class STUNUnknownErrorCodeException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public STUNUnknownErrorCodeException(int errorCode) : 
            this((string)null, errorCode)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="errorCode">The error code.</param>
        public STUNUnknownErrorCodeException(string message, int errorCode) : base(message)
        {
            // Any integer is accepted and stored without range checks, so the code may be negative
            // or zero; the single-argument constructor leaves the message null, so this property
            // is the only place the code survives.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public int ErrorCode { get; private set; }
    }

    /// <summary>
    /// Indicates that a different STUN server should be used.
    /// </summary>
    public class STUNTryAlternateException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="alternateServer">The alternate server.</param>
        public STUNTryAlternateException(STUNAlternateServerAttribute alternateServer) : 
            this((string)null, alternateServer)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="alternateServer">The alternate server.</param>
        public STUNTryAlternateException(string message, STUNAlternateServerAttribute alternateServer) : base(message)
        {
            // The attribute is stored as given, with no null check; the shorter constructor passes
            // no message, so callers that retry against the alternate server read this property
            // rather than the message text.
            this.AlternateServer = alternateServer;
        }

        /// <summary>
        /// Gets the alternate server.
        /// </summary>
        /// <value>The alternate server.</value>
        public STUNAlternateServerAttribute AlternateServer { get; private set; }
    }

    /// <summary>
    /// Indicates a STUN server error.
    /// </summary>
    public class STUNServerErrorException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        public STUNServerErrorException() : 
            this((string)null)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNServerErrorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Indicates that the provided nonce is stale.
    /// </summary>
    public class STUNStaleNonceException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        public STUNStaleNonceException() : 
            this((string)null, (STUNNonceAttribute)null, (STUNRealmAttribute)null)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNStaleNonceException(string message) : 
            this(message, (STUNNonceAttribute)null, (STUNRealmAttribute)null)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="nonce">The stale nonce.</param>
        /// <param name="realm">The new realm.</param>
        public STUNStaleNonceException(STUNNonceAttribute nonce, STUNRealmAttribute realm) : 
            this((string)null, nonce, realm)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="nonce">The stale nonce.</param>
        /// <param name="realm">The new realm.</param>
        public STUNStaleNonceException(string message, STUNNonceAttribute nonce, STUNRealmAttribute realm) : base(message)
        {
            // Both values may be null, since the parameterless and message-only constructors pass
            // null for each; code that retries after a stale nonce must check them before reusing
            // the nonce or realm.
            this.Nonce = nonce;
            // The realm is kept beside the nonce so a retry can rebuild its credentials from this
            // one exception, without a separate lookup of the realm.
            this.Realm = realm;
        }

        /// <summary>
        /// Gets the stale nonce.
        /// </summary>
        /// <value>The stale nonce.</value>
        public STUNNonceAttribute Nonce { get; private set; }

        /// <summary>
        /// Gets the new realm.
        /// </summary>
        /// <value>The new realm.</value>
        public STUNRealmAttribute Realm { get; private set; }
    }

    /// <summary>
    /// Indicates that valid credentials are required.
    /// </summary>
    public class STUNUnauthorizedException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        public STUNUnauthorizedException() : 
            this((string)null, (STUNNonceAttribute)null, (STUNRealmAttribute)null)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNUnauthorizedException(string message) : 
            this(message, (STUNNonceAttribute)null, (STUNRealmAttribute)null)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="nonce">The nonce.</param>
        /// <param name="realm">The realm.</param>
        public STUNUnauthorizedException(STUNNonceAttribute nonce, STUNRealmAttribute realm) : 
            this((string)null, nonce, realm)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="nonce">The nonce.</param>
        /// <param name="realm">The realm.</param>
        public STUNUnauthorizedException(string message, STUNNonceAttribute nonce, STUNRealmAttribute realm) : base(message)
        {
            // As with the stale nonce case, the nonce and realm are null whenever the exception
            // was built without them, so a handler should only attempt an authenticated retry when
            // both are present.
            this.Nonce = nonce;
            // The realm is stored alongside the nonce because both come from the same challenge
            // and are read together when credentials are supplied on the next attempt.
            this.Realm = realm;
        }

        /// <summary>
        /// Gets the nonce.
        /// </summary>
        /// <value>The nonce.</value>
        public STUNNonceAttribute Nonce { get; private set; }

        /// <summary>
        /// Gets the realm.
        /// </summary>
        /// <value>The realm.</value>
        public STUNRealmAttribute Realm { get; private set; }
    }

    /// <summary>
    /// Indicates an invalid STUN error code.
    /// </summary>
    public class STUNInvalidErrorCodeException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        public STUNInvalidErrorCodeException() : 
            this((string)null)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNInvalidErrorCodeException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Indicates an unknown STUN attribute.
    /// </summary>
    public class STUNUnknownAttributeException : STUNException
    {
        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="unknownAttributes">The unknown attributes.</param>
        public STUNUnknownAttributeException(STUNUnknownAttributesAttribute unknownAttributes) : 
            this((string)null, unknownAttributes)
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="unknownAttributes">The unknown attributes.</param>
        public STUNUnknownAttributeException(string message, STUNUnknownAttributesAttribute unknownAttributes) : base(message)
        {
            // The attribute is kept unchanged so a caller can report or inspect exactly which
            // attributes were not understood; nothing here checks it for null or for an empty
            // list.
            this.UnknownAttributes = unknownAttributes;
        }

        /// <summary>
        /// Gets the unknown attributes.
        /// </summary>
        /// <value>The unknown attributes.</value>
        public STUNUnknownAttributesAttribute UnknownAttributes { get; private set; }
    }
}
