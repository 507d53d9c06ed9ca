namespace VALMEBEX.IceLink
{
	/// <summary>
	/// A local address.
	/// </summary>
	/// <remarks>
	/// Wraps the ConnectivityManager's LinkProperties and NetworkInfo classes.
	/// </remarks>
	internal class LocalAddress
	{
		/// <summary>
		/// Gets or sets the an IP address.
		/// </summary>
		/// <value>The address.</value>
		public string IPAddress
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the subnet mask.
		/// </summary>
		/// <value>The mask.</value>
		public string Mask
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the maximum speed in bits per second.
		/// </summary>
		/// <value>The speed.</value>
		public long AdapterSpeed
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the type of the network.
		/// </summary>
		/// <value>The type.</value>
		public NetworkType NetworkType
		{
			get;
			set;
		}

		/// <summary>
		/// Constructs a new <see cref="LocalAddress" />.
		/// </summary>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="mask">The mask.</param>
		/// <param name="adapterSpeed">The link speed.</param>
		/// <param name="networkType">The adapter's type.</param>
		public LocalAddress(string ipAddress, string mask, long adapterSpeed, NetworkType networkType)
		{
			// The address and the mask are both passed through SanitizeIPAddress so that later
			// mask comparisons work on the same format.
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Mask = TransportAddress.SanitizeIPAddress(mask);
			AdapterSpeed = adapterSpeed;
			NetworkType = networkType;
		}

		/// <summary>
		/// Returns a text string representation of this instance.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// The string form is just the sanitized IP address, without the mask, speed or network
			// type.
			return IPAddress;
		}

		/// <summary>
		/// Gets whether an address belongs to the same network as this instance.
		/// </summary>
		/// <param name="address">The address.</param>
		/// <returns></returns>
		public bool IsLocalAddress(string address)
		{
			return TransportAddress.CheckMask(IPAddress, address, Mask);
		}
	}
}
