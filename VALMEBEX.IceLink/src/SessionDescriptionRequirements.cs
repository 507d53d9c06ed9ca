namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Contains info necessary to populate an SDP SessionDescription.
    /// </summary>
    internal class SessionDescriptionRequirements
    {
        /// <summary>
        /// Gets or sets the tie breaker to use for ICE.
        /// </summary>
        public string TieBreaker { get; set; }

        /// <summary>
        /// Gets or sets the trickle ICE requirement to use for ICE.
        /// </summary>
        public TrickleIcePolicy TrickleIcePolicy { get; set; }

        /// <summary>
        /// Gets or sets the RTCP multiplex requirement to use for ICE.
        /// </summary>
        public MultiplexPolicy MultiplexPolicy { get; set; }

        /// <summary>
        /// Gets or sets the Bundle policy for this offer
        /// </summary>
        public BundlePolicy BundlePolicy { get; set; }

        /// <summary>
        /// Instantiates a new SessionDescription with the specified information.
        /// </summary>
        /// <param name="tieBreaker">Tie breaker to use for ICE.</param>
        /// <param name="trickleIcePolicy">Trickle ICE requirement to use.</param>
        /// <param name="multiplexPolicy">RTCP multiplex requirement to use.</param>
        /// <param name="bundlePolicy">Bundle policy to use.</param>
        public SessionDescriptionRequirements(string tieBreaker, TrickleIcePolicy trickleIcePolicy, MultiplexPolicy multiplexPolicy, BundlePolicy bundlePolicy)
        {
            // The values are stored exactly as passed in. No check is made here.
            TieBreaker = tieBreaker;
            TrickleIcePolicy = trickleIcePolicy;
            MultiplexPolicy = multiplexPolicy;
            BundlePolicy = bundlePolicy;
        }
    }
}
