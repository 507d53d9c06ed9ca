namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies the mode for trickle ICE candidate
    /// gathering and propagation.
    /// </summary>
    public enum CandidateMode
    {
        /// <summary>
        /// Indicates that candidates are gathered and
        /// propagated early. Even if candidates are gathered
        /// and propagated early, the connection can still
        /// complete if the client is able to use the
        /// initial candidates generated, without having to
        /// send/receive additional candidates. This option is
        /// more responsive since it is not necessary to wait
        /// to gather and propagate remote candidates.
        /// </summary>
        Early = 1,

        /// <summary>
        /// Indicates that candidates are gathered and
        /// propagated late. This option is slower since it
        /// is necessary to wait to gather and propagate
        /// remote candidates. However, some STUN/TURN servers
        /// impose rate limits and may not be able to handle
        /// the influx of STUN/TURN requests generated when
        /// using Early candidate mode.
        /// </summary>
        Late = 2,

        /// <summary>
        /// Gets a reasonable default candidate mode.
        /// Uses Late.
        /// </summary>
        Default = Late
    }
}
