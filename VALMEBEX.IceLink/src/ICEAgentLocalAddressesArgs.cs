namespace VALMEBEX.IceLink {
    /// <summary>
    /// Arguments for local addresses (internal).
    /// </summary>
    internal class ICEAgentLocalAddressesArgs : Dynamic {
        /// <summary>
        /// The local addresses.
        /// </summary>
        /// <value>The local addresses.</value>
        public ICELocalAddress[] LocalAddresses { get; internal set; }
    }
}
