namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies the authentication, authorization, and encryption
    /// algorithms to use for a connection.
    /// </summary>
    public enum CipherSuite
    {
        /// <summary>
        /// Indicates AES-128 with SHA-1.
        /// </summary>
        Aes128Sha = 1,

        /// <summary>
        /// Indicates DH-RSA with AES-128 and SHA-1.
        /// </summary>
        DhRsaAes128Sha = 2,

        /// <summary>
        /// Indicates ECDH-RSA with AES-128 and SHA-1.
        /// </summary>
        EcdhRsaAes128Sha = 3,

        /// <summary>
        /// Indicates DHE-RSA with AES-128 and SHA-1.
        /// </summary>
        DheRsaAes128Sha = 4,

        /// <summary>
        /// Indicates ECDHE-RSA with AES-128 and SHA-1.
        /// </summary>
        EcdheRsaAes128Sha = 5,

        /// <summary>
        /// Indicates ECDHE-ECDSA with AES-128 and SHA-1.
        /// </summary>
        EcdheEcdsaAes128Sha = 6,

        /// <summary>
        /// Indicates AES-128-GCM with SHA-256.
        /// </summary>
        Aes128GcmSha256 = 7,

        /// <summary>
        /// Indicates DH-RSA with AES-128-GCM and SHA-256.
        /// </summary>
        DhRsaAes128GcmSha256 = 8,

        /// <summary>
        /// Indicates ECDH-RSA with AES-128-GCM and SHA-256.
        /// </summary>
        EcdhRsaAes128GcmSha256 = 9,

        /// <summary>
        /// Indicates DHE-RSA with AES-128-GCM and SHA-256.
        /// </summary>
        DheRsaAes128GcmSha256 = 10,

        /// <summary>
        /// Indicates ECDHE-RSA with AES-128-GCM and SHA-256.
        /// </summary>
        EcdheRsaAes128GcmSha256 = 11,

        /// <summary>
        /// Indicates ECDHE-ECDSA with AES-128-GCM and SHA-256.
        /// </summary>
        EcdheEcdsaAes128GcmSha256 = 12
    }
}
