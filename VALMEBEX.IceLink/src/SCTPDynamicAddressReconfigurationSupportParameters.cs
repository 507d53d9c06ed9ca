namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents the SCTP dynamic address reconfiguration parameters supported by this endpoint.
    /// </summary>
    internal class SCTPDynamicAddressReconfigurationSupportParameters
    {
        /// <summary>
        /// Creates an instance of the SCTP dynamic address reconfiguration parameters.
        /// </summary>
        /// <param name="dynamicAddressReconfigurationSupportedByThisEndpoint">Indicates whether the endpoint supports dynamic address reconfiguration.</param>
        public SCTPDynamicAddressReconfigurationSupportParameters(bool dynamicAddressReconfigurationSupportedByThisEndpoint)
        {
            // Only local support is recorded here; the in-association flag defaults to false and
            // has to be set separately after negotiation with the remote endpoint.
            SCTPDynamicAddressReconfigurationSupportedByThisEndpoint = dynamicAddressReconfigurationSupportedByThisEndpoint;
        }

        /// <summary>
        /// Indicates whether the endpoint supports dynamic address reconfiguration.
        /// </summary>
        public bool SCTPDynamicAddressReconfigurationSupportedByThisEndpoint { get; internal set; }
        /// <summary>
        /// Indicates whether SCTP dynamic address reconfiguration is used in this association. 
        /// </summary>
        /// <remarks>The remote endpioint must also support SCTP dynamic address reconfiguration.</remarks>
        public bool SCTPDynamicAddressReconfigurationUsedInThisAssociation { get; set; }
    }
}
