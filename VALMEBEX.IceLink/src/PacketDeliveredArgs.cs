namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Represents arguments that occur when a packet is delivered to a port.
	/// </summary>
	public class PacketDeliveredArgs
	{
        /// <summary>
        /// Creates a PacketDeliveredArgs.
        /// </summary>
        public PacketDeliveredArgs()
        {
        }

        /// <summary>
        /// The port.
        /// </summary>
        public int Port
        {
            // Port is set only inside this assembly, so receivers can read it but cannot change
            // which port was reported.
            get;
            internal set;
        }
	}
}
