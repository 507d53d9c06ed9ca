namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies how a stream's media is encrypted (the SRTP crypto suite).
    /// </summary>
    public enum EncryptionMode
    {
        /// <summary>
        /// No encryption.
        /// </summary>
        Null = 1,

        /// <summary>
        /// AES-128 counter mode with an 80-bit HMAC-SHA1 tag (AES_CM_128_HMAC_SHA1_80); the only
        /// mode with which a stream offers DTLS.
        /// </summary>
        Default = 2,

        /// <summary>
        /// AES-128 counter mode with a 32-bit HMAC-SHA1 tag (AES_CM_128_HMAC_SHA1_32).
        /// </summary>
        Aes128Weak = 3,

        /// <summary>
        /// No encryption, 80-bit HMAC-SHA1 authentication (NULL_HMAC_SHA1_80).
        /// </summary>
        NullStrong = 4,

        /// <summary>
        /// No encryption, 32-bit HMAC-SHA1 authentication (NULL_HMAC_SHA1_32).
        /// </summary>
        NullWeak = 5,

        /// <summary>
        /// The mode of the WebRTC streams: the default suite, keyed through DTLS.
        /// </summary>
        IceRewrite = Default
    }
}
