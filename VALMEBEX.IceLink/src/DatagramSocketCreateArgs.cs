namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Contains parameters to create a datagram socket.
	/// </summary>
	public class DatagramSocketCreateArgs
	{
		/// <summary>
		/// Gets a value indicating whether to use IPv6.
		/// </summary>
		public bool IPv6 { get; private set; }

		/// <summary>
		/// Gets or sets the allocated stream index.
		/// </summary>
		public int StreamIndex { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="DatagramSocketCreateArgs" /> class.
		/// </summary>
		/// <param name="ipv6">if set to <c>true</c> [IPv6].</param>
		public DatagramSocketCreateArgs(bool ipv6)
		{
			// IPv6 is fixed at construction, while StreamIndex can still be set afterwards.
			IPv6 = ipv6;
		}
	}
}
