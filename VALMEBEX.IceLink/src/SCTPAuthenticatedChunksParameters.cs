namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents the SCTP authenticated chunks supported by this endpoint.
    /// </summary>
    internal class SCTPAuthenticatedChunksParameters
    {
        /// <summary>
        /// Creates an instance of the SCTP authenticated chunks parameters.
        /// </summary>
        /// <param name="authenticatedChunksSupportedByThisEndpoint">Indicates whether the endpoint supports authenticated chunks.</param>
        /// <param name="random">The random number.</param>
        /// <param name="hmacIds">The HMAC identifiers.</param>
        /// <param name="chunksToBeAuthenticated">Identifiers of chunks to be authenticated.</param>
        public SCTPAuthenticatedChunksParameters(bool authenticatedChunksSupportedByThisEndpoint, byte[] random, int[] hmacIds, byte[] chunksToBeAuthenticated)
        {
            // The flag and the three values are stored as given; the arrays are kept by reference,
            // and null is accepted for each of them.
            SCTPAuthenticatedChunksSupportedByThisEndpoint = authenticatedChunksSupportedByThisEndpoint;
            // Random is a byte array exchanged during negotiation, which is separate from the
            // random number generator type.
            Random = random;
            HMACIdentifiers = hmacIds;
            ChunksToBeAuthenticated = chunksToBeAuthenticated;
        }

        /// <summary>
        /// Indicates whether the endpoint supports authenticated chunks.
        /// </summary>
        public bool SCTPAuthenticatedChunksSupportedByThisEndpoint { get; internal set; }
        /// <summary>
        /// The Random padding.
        /// </summary>
        public byte[] Random { get; internal set; }
        /// <summary>
        /// An array of HMAC Identifiers.
        /// </summary>
        public int[] HMACIdentifiers { get; internal set; }
        /// <summary>
        /// Chunks to Authenticate.
        /// </summary>
        public byte[] ChunksToBeAuthenticated { get; internal set; }

        /// <summary>
        /// Indicates whether SCTP authenticated chunks are used in this association. 
        /// </summary>
        /// <remarks>The remote endpioint must also support SCTP Authenticated chunks.</remarks>
        public bool SCTPAuthenticatedChunksUsedInThisAssociation { get; set; }
    }
}
