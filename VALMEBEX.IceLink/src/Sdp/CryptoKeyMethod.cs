namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a cryptographic key method.
    /// </summary>
    public static class CryptoKeyMethod
    {
        /// <summary>
        /// The "inline" method.
        /// </summary>
        public static string Inline { get { return "inline"; } }
    }
}
