namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides extension methods for UDP output arguments.
    /// </summary>
    public static class VirtualUdpSocketExtensions
    {
        /// <summary>
        /// Get and Set share this key, so a socket stored by one is found only by the other using
        /// the same string.
        /// </summary>
        private const string VirtualSocketKey = "fm.icelink.virtualSocketKey";

        /// <summary>
        /// Gets the Virtual socket.
        /// </summary>
        /// <param name="args">The UDP output arguments.</param>
        /// <returns>The value.</returns>
        public static VirtualUdpSocket GetVirtualSocket(this UdpOutputArgs args)
        {
            // The as-cast yields null when nothing is stored or the stored value is not a
            // VirtualUdpSocket.
            return args.GetDynamicValue(VirtualSocketKey) as VirtualUdpSocket;
        }

        /// <summary>
        /// Sets the Virtual socket.
        /// </summary>
        /// <param name="args">The UDP output arguments.</param>
        /// <param name="virtualSocket">The Virtual socket.</param>
        public static void SetVirtualSocket(this UdpOutputArgs args, VirtualUdpSocket virtualSocket)
        {
            args.SetDynamicValue(VirtualSocketKey, virtualSocket);
        }
    }
}
