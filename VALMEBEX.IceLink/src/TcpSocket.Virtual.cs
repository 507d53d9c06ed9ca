namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Extends the TCP output arguments.
    /// </summary>
    public static class TcpOutputArgsExtensions
    {
        /// <summary>
        /// This key stores the virtual socket in the arguments' dynamic values; getter and setter
        /// must use the same key.
        /// </summary>
        private const string VirtualSocketKey = "fm.icelink.virtualSocketKey";

        /// <summary>
        /// Gets the virtual socket.
        /// </summary>
        /// <param name="args">The connect arguments.</param>
        /// <returns>The virtual socket.</returns>
        public static VirtualTcpSocket GetVirtualSocket(this TcpOutputArgs args)
        {
            // Returns null when no value is stored or the stored value is not a VirtualTcpSocket.
            return args.GetDynamicValue(VirtualSocketKey) as VirtualTcpSocket;
        }

        /// <summary>
        /// Sets the virtual socket.
        /// </summary>
        /// <param name="args">The connect arguments.</param>
        /// <param name="virtualSocket">The virtual socket.</param>
        public static void SetVirtualSocket(this TcpOutputArgs args, VirtualTcpSocket virtualSocket)
        {
            args.SetDynamicValue(VirtualSocketKey, virtualSocket);
        }
    }

    /// <summary>
    /// Extends the TCP accept success arguments.
    /// </summary>
    public static class TcpAcceptSuccessArgsExtensions
    {
        private const string VirtualAcceptSocketKey = "fm.icelink.virtualAcceptSocketKey";

        /// <summary>
        /// Gets the virtual accept socket.
        /// </summary>
        /// <param name="args">The accept arguments.</param>
        /// <returns>The virtual socket.</returns>
        public static VirtualTcpSocket GetVirtualAcceptSocket(this TcpAcceptSuccessArgs args)
        {
            // Null when the accept produced a real socket; TURNTcpAllocation relies on this to
            // pass exactly one socket kind.
            return args.GetDynamicValue(VirtualAcceptSocketKey) as VirtualTcpSocket;
        }

        /// <summary>
        /// Sets the virtual accept socket.
        /// </summary>
        /// <param name="args">The accept arguments.</param>
        /// <param name="virtualAcceptSocket">The virtual socket.</param>
        public static void SetVirtualAcceptSocket(this TcpAcceptSuccessArgs args, VirtualTcpSocket virtualAcceptSocket)
        {
            args.SetDynamicValue(VirtualAcceptSocketKey, virtualAcceptSocket);
        }
    }
}
