namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies the connection protocol version to support.
    /// </summary>
    public enum ProtocolVersion
    {
        /// <summary>
        /// Indicates support for DTLS 1.0.
        /// </summary>
        Dtls10 = 1,

        /// <summary>
        /// Indicates support for DTLS 1.2.
        /// </summary>
        Dtls12 = 2
    }
}
