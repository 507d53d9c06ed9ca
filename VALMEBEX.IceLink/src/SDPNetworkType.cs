namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Network types for an SDP network.
    /// </summary>
    public static class SDPNetworkType
    {
        /// <summary>
        /// Gets the Internet network type.
        /// </summary>
        /// <value>
        /// The Internet.
        /// </value>
        public static string Internet
        {
            get
            {
                // Serialized verbatim as the first token after "c=" and after the version in
                // origin lines.
                return "IN";
            }
        }
    }
}
