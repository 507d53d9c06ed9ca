namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies a transport mode for audio/video streams.
    /// </summary>
    public enum RtpMode
    {
        /// <summary>
        /// Gets a reasonable default RTP mode.
        /// Uses Extended.
        /// </summary>
        Default = Extended,

        /// <summary>
        /// Indicates the basic RTP mode.
        /// </summary>
        Basic = 1,

        /// <summary>
        /// Indicates the extended RTP mode.
        /// </summary>
        Extended = 2
    }
}
