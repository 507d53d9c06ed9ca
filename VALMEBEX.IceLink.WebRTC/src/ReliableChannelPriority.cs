namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Represents reliable channel sending priority.
    /// </summary>
    internal class ReliableChannelPriority
    {
        /// <summary>
        /// Below normal priority.
        /// </summary>
        public const short BelowNormalPriority = 0x80;
        /// <summary>
        /// Normal priority.
        /// </summary>
        public const short NormalPriority = 0x100;
        /// <summary>
        /// High priority.
        /// </summary>
        public const short HighPriority = 0x200;
        /// <summary>
        /// Extra high priority.
        /// </summary>
        public const short ExtraHighPriority = 0x400;
    }
}
