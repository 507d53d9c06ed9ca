/*
 * Holds one local address with its mask and adapter speed; IsLocalAddress hands both, with another
 * address, to TransportAddress.CheckMask.
 */
namespace VALMEBEX.IceLink
{
	internal class ICELocalAddress
	{
		public ICELocalAddress(string ipAddress, string mask, long adapterSpeed)
		{
			// Address and mask are sanitized only here; the public setters store values as given.
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Mask = TransportAddress.SanitizeIPAddress(mask);
			AdapterSpeed = adapterSpeed;
		}

		public string IPAddress
		{
			get;
			set;
		}

		public string Mask
		{
			get;
			set;
		}

		public long AdapterSpeed
		{
			get;
			set;
		}

		public override string ToString ()
		{
			return IPAddress;
		}

		public bool IsLocalAddress(string address)
		{
			return TransportAddress.CheckMask(IPAddress, address, Mask);
		}
	}
}
