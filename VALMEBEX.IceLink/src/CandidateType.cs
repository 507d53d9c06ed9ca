namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies where a candidate's address comes from.
    /// </summary>
    public enum CandidateType
    {
        /// <summary>
        /// A host address of a local interface.
        /// </summary>
        Private = 1,

        /// <summary>
        /// A server or peer reflexive (public, NAT-mapped) address.
        /// </summary>
        Public = 2,

        /// <summary>
        /// A TURN relay address.
        /// </summary>
        Relay = 3
    }
}
