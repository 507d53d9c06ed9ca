namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a cryptographic session parameter.
    /// </summary>
    public static class CryptoSessionParam
    {
        /// <summary>
        /// The "unencrypted SRTP" session parameter.
        /// </summary>
        public static string UnencryptedSRTP { get { return "UNENCRYPTED_SRTP"; } }

        /// <summary>
        /// The "unencrypted SRTCP" session parameter.
        /// </summary>
        public static string UnencryptedSRTCP { get { return "UNENCRYPTED_SRTCP"; } }

        /// <summary>
        /// The "unauthenticated SRTP" session parameter.
        /// </summary>
        public static string UnauthenticatedSRTP { get { return "UNAUTHENTICATED_SRTP"; } }
    }
}
