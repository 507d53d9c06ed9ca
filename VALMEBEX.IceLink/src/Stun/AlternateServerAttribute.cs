using System;

namespace VALMEBEX.IceLink.Stun {
	/// <summary>
	/// Object that is sent back to the client by servers in Stun responses
    /// when the server requests the client to retry to another, different server.  The
    /// server response containing an Alternate Server attribute is a 300 code.
	/// </summary>
	/// <remarks>
	/// This object is an implementation of the ALTERNATE-SERVER defined in RFC 5389.
	/// </remarks>
	public class AlternateServerAttribute : Attribute {

		#region Fields

		/// <summary>
		/// Gets or sets the IP address.
		/// </summary>
		public string IPAddress { get; set; }
		/// <summary>
		/// Gets or sets the port.
		/// </summary>
		public int Port { get; set; }

		#endregion

		#region Properties

		/// <summary>
		/// Gets the type value.
		/// </summary>
		public override int TypeValue {
			get { return AlternateServerType; }
		}

		#endregion

		#region Constructors

		private AlternateServerAttribute() { }
		
		/// <summary>
		/// Initializes a new instance of the AlternateServerAttribute class.
		/// </summary>
		public AlternateServerAttribute(string ipAddress, int port) {
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Port = port;
		}

		#endregion

		#region Statics

		/// <summary>
		/// Reads the value from.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		public static AlternateServerAttribute ReadValueFrom(DataBuffer buffer, int offset) {
			AddressType addressType = ReadAddressType(buffer, offset + 1);
			if (addressType == AddressType.Unknown) {
				return null;
			}
			return new AlternateServerAttribute() {
				Port = ReadPort(buffer, offset + 2),
				IPAddress = ReadIPAddress(buffer, offset + 4, addressType)
			};
		}

		#endregion

		#region Methods

		/// <summary>
		/// Gets the length of the value.
		/// </summary>
		/// <returns></returns>
		protected override int GetValueLength() {
			if (LocalNetwork.GetAddressType(IPAddress) == AddressType.IPv4) {
				return 8;
			}
			else {
				return 20;
			}
		}
		/// <summary>
		/// Writes the value to.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		protected override void WriteValueTo(DataBuffer buffer, int offset) {
			AddressType addressType = LocalNetwork.GetAddressType(IPAddress);
			buffer.Write8(0, offset);
			WriteAddressType(buffer, offset + 1, addressType);
			WritePort(buffer, offset + 2, Port);
			WriteIPAddress(buffer, offset + 4, addressType, IPAddress);
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		/// <returns>
		/// A string that represents the current object.
		/// </returns>
		public override string ToString() {
			return String.Format("ALTERNATE-SERVER {0}:{1}", IPAddress, Port.ToString());
		}

		#endregion
	}
}
