namespace VALMEBEX.IceLink.Reliable
{
    /// <summary>
    /// Values double from one level to the next, so a higher priority always compares greater than
    /// a lower one and fits in a short.
    /// </summary>
    internal class ReliableChannelPriority
    {
        /// <summary>
        /// Below-normal priority for data channels.
        /// </summary>
        public const short BelowNormalPriority = 128;

        /// <summary>
        /// Normal priority for data channels.
        /// </summary>
        public const short NormalPriority = 256;

        /// <summary>
        /// High priority for data channels.
        /// </summary>
        public const short HighPriority = 512;

        /// <summary>
        /// Extra-high priority for data channels.
        /// </summary>
        public const short ExtraHighPriority = 1024;
    }
}
