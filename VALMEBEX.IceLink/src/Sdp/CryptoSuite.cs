namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a cryptographic suite.
    /// </summary>
    public static class CryptoSuite
    {
        /// <summary>
        /// The "AES-CM-128-HMAC-SHA1-80" cipher suite.
        /// </summary>
        public static string AesCM128HmacSha180 { get { return "AES_CM_128_HMAC_SHA1_80"; } }

        /// <summary>
        /// The "AES-CM-128-HMAC-SHA1-32" cipher suite.
        /// </summary>
        public static string AesCm128HmacSha132 { get { return "AES_CM_128_HMAC_SHA1_32"; } }

        /// <summary>
        /// The "NULL-HMAC-SHA1-80" cipher suite.
        /// </summary>
        public static string NullHmacSha180 { get { return "NULL_HMAC_SHA1_80"; } }

        /// <summary>
        /// The "NULL-HMAC-SHA1-32" cipher suite.
        /// </summary>
        public static string NullHmacSha132 { get { return "NULL_HMAC_SHA1_32"; } }

        /// <summary>
        /// Gets an encryption mode for a cryptographic suite.
        /// </summary>
        /// <param name="cryptoSuite">A cryptographic suite.</param>
        /// <returns>An encryption mode.</returns>
        public static EncryptionMode GetEncryptionMode(string cryptoSuite)
        {
            // Suite names are compared by exact, case-sensitive string equality.
            if (cryptoSuite == AesCM128HmacSha180)
            {
                return EncryptionMode.Default;
            }
            else if (cryptoSuite == AesCm128HmacSha132)
            {
                return EncryptionMode.Aes128Weak;
            }
            else if (cryptoSuite == NullHmacSha180)
            {
                return EncryptionMode.NullStrong;
            }
            else if (cryptoSuite == NullHmacSha132)
            {
                return EncryptionMode.NullWeak;
            }
            else
            {
                // Any suite not listed here, including null, maps to the plain Null mode rather
                // than failing.
                return EncryptionMode.Null;
            }
        }

        /// <summary>
        /// Gets a cryptographic suite for an encryption mode.
        /// </summary>
        /// <param name="encryptionMode">An encryption mode.</param>
        /// <returns>A cryptographic suite.</returns>
        public static string GetCryptoSuite(EncryptionMode encryptionMode)
        {
            if (encryptionMode == EncryptionMode.Default)
            {
                return CryptoSuite.AesCM128HmacSha180;
            }
            else if (encryptionMode == EncryptionMode.Aes128Weak)
            {
                return CryptoSuite.AesCm128HmacSha132;
            }
            else if (encryptionMode == EncryptionMode.NullStrong)
            {
                return CryptoSuite.NullHmacSha180;
            }
            else if (encryptionMode == EncryptionMode.NullWeak)
            {
                return CryptoSuite.NullHmacSha132;
            }

            // Modes without a suite, such as Null, give null, so callers must check before writing
            // a crypto line.
            return null;
        }
    }
}
