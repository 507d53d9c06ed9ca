namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Specifies an operation on a TURN relay server.
    /// </summary>
    public enum RelayOperation
    {
        /// <summary>
        /// Specifies the TURN Allocate operation.
        /// </summary>
        Allocate = 1,

        /// <summary>
        /// Specifies the TURN CreatePermission operation.
        /// </summary>
        CreatePermission = 2,

        /// <summary>
        /// Specifies the TURN Refresh operation.
        /// </summary>
        Refresh = 3,

        /// <summary>
        /// Specifies the TURN ChannelBind operation.
        /// </summary>
        ChannelBind = 4
    }
}
