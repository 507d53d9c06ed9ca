namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents the SCTP ForwardTSN parameters supported by this endpoint.
    /// </summary>
    internal class SCTPPartialReliabilitySupportParameters
    {
        /// <summary>
        /// Creates an instance of the SCTP ForwardTSN parameters.
        /// </summary>
        /// <param name="partialReliabilitySupportedByThisEndpoint">Indicates whether the endpoint supports partial reliability.</param>
        public SCTPPartialReliabilitySupportParameters(bool partialReliabilitySupportedByThisEndpoint)
        {
            // Only this endpoint's support is set here;
            // SCTPPartialReliabilityUsedInThisAssociation stays false until it is set once both
            // sides are known to support the feature.
            SCTPPartialReliabilitySupportedByThisEndpoint = partialReliabilitySupportedByThisEndpoint;
        }

        /// <summary>
        /// Indicates whether the endpoint supports partial reliability.
        /// </summary>
        public bool SCTPPartialReliabilitySupportedByThisEndpoint { get; internal set; }
        /// <summary>
        /// Indicates whether SCTP partial reliability is used in this association. 
        /// </summary>
        /// <remarks>The remote endpioint must also support SCTP partial reliability.</remarks>
        public bool SCTPPartialReliabilityUsedInThisAssociation { get; set; }
    }
}
