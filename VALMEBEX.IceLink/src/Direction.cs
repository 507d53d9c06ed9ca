namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies a track direction.
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Indicates that the track can send and receive frames.
        /// </summary>
        SendReceive = 1,

        /// <summary>
        /// Indicates that the track can send frames.
        /// </summary>
        SendOnly = 2,

        /// <summary>
        /// Indicates that the track can receive frames.
        /// </summary>
        ReceiveOnly = 3,

        /// <summary>
        /// Indicates that the track can neither send nor receive frames.
        /// </summary>
        Inactive = 4,

        /// <summary>
        /// Gets a reasonable default track direction.
        /// Uses SendReceive.
        /// </summary>
        Default = SendReceive
    }
}
