namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a virtual packet.
    /// </summary>
    public class VirtualPacket
    {
        /// <summary>
        /// Creates a VirtualPacket.
        /// </summary>
        public VirtualPacket()
        {
        }

        /// <summary>
        /// The source IP address.
        /// </summary>
        public string SourceIPAddress
        {
            // Sockets fill this from their own LocalIPAddress, so it is null when the sending
            // socket was never bound.
            get;
            set;
        }

        /// <summary>
        /// The source port.
        /// </summary>
        public int SourcePort
        {
            get;
            set;
        }

        /// <summary>
        /// The payload.
        /// </summary>
        public byte[] Payload
        {
            // The sender's buffer is stored as given, so changing it after sending also changes
            // the delivered payload.
            get;
            set;
        }
    }
}
