namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Multiplexing categories that decide how an attribute may be combined when media sections
    /// share one transport.
    /// </summary>
    public enum AttributeCategory
    {
        /// <summary>
        /// Normal.
        /// </summary>
        Normal = 1,

        /// <summary>
        /// Caution.
        /// </summary>
        Caution = 2,

        /// <summary>
        /// Identical.
        /// </summary>
        Identical = 3,

        /// <summary>
        /// Sum.
        /// </summary>
        Sum = 4,

        /// <summary>
        /// Transport.
        /// </summary>
        Transport = 5,

        /// <summary>
        /// Inherit.
        /// </summary>
        Inherit = 6,

        /// <summary>
        /// IdenticalPerPT.
        /// </summary>
        IdenticalPerPT = 7,

        /// <summary>
        /// Special.
        /// </summary>
        Special = 8
    }
}
