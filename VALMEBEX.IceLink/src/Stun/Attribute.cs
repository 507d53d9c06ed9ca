using System;

namespace VALMEBEX.IceLink.Stun {
    /// <summary>
    /// Base (abstract) object that encapsulates a binary representation of an attribute TLV (type-length-value)
    /// piece of information (the value) along with information about what type of information
    /// it is (the type) and how big it is (the length).
	/// </summary>
	/// <remarks>
	/// This object is an implementation of the STUN message attrbute defined in RFC 5389.
	/// </remarks>
	public abstract class Attribute {

        #region Fields

        private static IDataBufferPool _DataBufferPool;
        /// <summary>
        /// Every attribute starts with a 2-byte type and a 2-byte value length. The value and its
        /// padding follow this header.
        /// </summary>
        private const int HeaderSize = 4;
        private static byte[] BlankIPv4AddressBytes;
        private static string BlankIPv4Address;
        private static byte[] BlankIPv6AddressBytes;
        private static string BlankIPv6Address;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the type value.
		/// </summary>
		public abstract int TypeValue { get; }
		/// <summary>
		/// Writes the value to.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		protected abstract void WriteValueTo(DataBuffer buffer, int offset);
		/// <summary>
		/// Gets the length of the value.
		/// </summary>
		/// <returns></returns>
		protected abstract int GetValueLength();

		/// <summary>
		/// Gets the alternate server type.
		/// </summary>
		public static int AlternateServerType {
			get { return 0x8023; }
		}
		/// <summary>
		/// Gets the transaction transmit counter type.
		/// </summary>
		public static int TransactionTransmitCounterType {
			get { return 0x8025; }
		}
		/// <summary>
		/// Gets the error code type.
		/// </summary>
		public static int ErrorCodeType {
			get { return 0x0009; }
		}
		/// <summary>
		/// Gets the fingerprint type.
		/// </summary>
		public static int FingerprintType {
			get { return 0x8028; }
		}
		/// <summary>
		/// Gets the mapped address type.
		/// </summary>
		public static int MappedAddressType {
			get { return 0x0001; }
		}
		/// <summary>
		/// Gets the message integrity type.
		/// </summary>
		public static int MessageIntegrityType {
			get { return 0x0008; }
		}
		/// <summary>
		/// Gets the nonce type.
		/// </summary>
		public static int NonceType {
			get { return 0x0015; }
		}
		/// <summary>
		/// Gets the realm type.
		/// </summary>
		public static int RealmType {
			get { return 0x0014; }
		}
		/// <summary>
		/// Gets the software type.
		/// </summary>
		public static int SoftwareType {
			get { return 0x8022; }
		}
		/// <summary>
		/// Gets the unknown attributes type.
		/// </summary>
		public static int UnknownAttributesType {
			get { return 0x000A; }
		}
		/// <summary>
		/// Gets the username type.
		/// </summary>
		public static int UsernameType {
			get { return 0x0006; }
		}
		/// <summary>
		/// Gets the XOR mapped address type.
		/// </summary>
		public static int XorMappedAddressType {
			get { return 0x0020; }
		}
		/// <summary>
		/// Gets the controlled type.
		/// </summary>
		public static int ControlledType {
			get { return 0x8029; }
		}
		/// <summary>
		/// Gets the controlling type.
		/// </summary>
		public static int ControllingType {
			get { return 0x802A; }
		}
		/// <summary>
		/// Gets the priority type.
		/// </summary>
		public static int PriorityType {
			get { return 0x0024; }
		}
		/// <summary>
		/// Gets the use candidate type.
		/// </summary>
		public static int UseCandidateType {
			get { return 0x0025; }
		}
		/// <summary>
		/// Gets the channel number type.
		/// </summary>
		public static int ChannelNumberType {
			get { return 0x000C; }
		}
		/// <summary>
		/// Gets the connection identifier type.
		/// </summary>
		public static int ConnectionIdType {
			get { return 0x002A; }
		}
		/// <summary>
		/// Gets the data type.
		/// </summary>
		public static int DataType {
			get { return 0x0013; }
		}
		/// <summary>
		/// Gets the dont fragment type.
		/// </summary>
		public static int DontFragmentType {
			get { return 0x001A; }
		}
		/// <summary>
		/// Gets the even port type.
		/// </summary>
		public static int EvenPortType {
			get { return 0x0018; }
		}
		/// <summary>
		/// Gets the lifetime type.
		/// </summary>
		public static int LifetimeType {
			get { return 0x000D; }
		}
		/// <summary>
		/// Gets the requested transport type.
		/// </summary>
		public static int RequestedTransportType {
			get { return 0x0019; }
		}
		/// <summary>
		/// Gets the reservation token type.
		/// </summary>
		public static int ReservationTokenType {
			get { return 0x0022; }
		}
		/// <summary>
		/// Gets the XOR peer address type.
		/// </summary>
		public static int XorPeerAddressType {
			get { return 0x0012; }
		}
		/// <summary>
		/// Gets the XOR relayed address type.
		/// </summary>
		public static int XorRelayedAddressType {
			get { return 0x0016; }
		}
		/// <summary>
		/// Gets the requested address family type.
		/// </summary>
		public static int RequestedAddressFamilyType {
			get { return 0x0017; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// The blank addresses are fallbacks for an address that cannot be parsed or formatted, so
		/// reads and writes still produce a value of the right family and size.
		/// </summary>
		static Attribute() {
	        _DataBufferPool = DataBufferPool.GetTracer(typeof(Attribute));
	        BlankIPv4AddressBytes = new byte[4];
	        BlankIPv4AddressBytes[0] = 0x00;
	        BlankIPv4AddressBytes[1] = 0x00;
	        BlankIPv4AddressBytes[2] = 0x00;
	        BlankIPv4AddressBytes[3] = 0x00;
	        BlankIPv4Address = "0.0.0.0";

	        BlankIPv6AddressBytes = new byte[16];
	        BlankIPv6AddressBytes[0] = 0x00;
	        BlankIPv6AddressBytes[1] = 0x00;
	        BlankIPv6AddressBytes[2] = 0x00;
	        BlankIPv6AddressBytes[3] = 0x00;
	        BlankIPv6AddressBytes[4] = 0x00;
	        BlankIPv6AddressBytes[5] = 0x00;
	        BlankIPv6AddressBytes[6] = 0x00;
	        BlankIPv6AddressBytes[7] = 0x00;
	        BlankIPv6AddressBytes[8] = 0x00;
	        BlankIPv6AddressBytes[9] = 0x00;
	        BlankIPv6AddressBytes[10] = 0x00;
	        BlankIPv6AddressBytes[11] = 0x00;
	        BlankIPv6AddressBytes[12] = 0x00;
	        BlankIPv6AddressBytes[13] = 0x00;
	        BlankIPv6AddressBytes[14] = 0x00;
	        BlankIPv6AddressBytes[15] = 0x00;
	        BlankIPv6Address = "0:0:0:0:0:0:0:0";
		}

		#endregion

		#region Statics

		/// <summary>
		/// Reads the type of the address.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		protected static AddressType ReadAddressType(DataBuffer buffer, int offset) {
			// Callers pass the offset of the family byte, which is one past the reserved first
			// byte of the value. Any family byte other than the two known ones yields Unknown.
			if (buffer.Read8(offset) == AddressFamily.IPv4) {
				return AddressType.IPv4;
			}
			else if (buffer.Read8(offset) == AddressFamily.IPv6) {
				return AddressType.IPv6;
			}
			else {
				return AddressType.Unknown;
			}
		}
		/// <summary>
		/// Reads the port.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <returns></returns>
		protected static int ReadPort(DataBuffer buffer, int offset) {
			// The port is a 16-bit field read from the buffer as is, with no XOR applied.
			return buffer.Read16(offset);
		}
		/// <summary>
		/// Reads the XOR port.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="transactionId">The transaction identifier.</param>
		/// <returns></returns>
		protected static int ReadXorPort(DataBuffer buffer, int offset, DataBuffer transactionId) {
			//xor the port with the magic cookie
			DataBuffer portBuffer = _DataBufferPool.Take(2);
			// The bytes are copied into a pooled 2-byte buffer so the XOR step does not change the
			// received message. The pooled buffer is freed once the port has been read.
			portBuffer.Write(buffer.Subset(offset, 2), 0);
			// Only the magic cookie is used here; transactionId has no effect on the port.
			XorPort(portBuffer, transactionId);
			int port = portBuffer.Read16(0);
			portBuffer.Free();
			return port;
		}
		/// <summary>
		/// Reads the IP address.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="addressType">Type of the address.</param>
		/// <returns></returns>
		protected static string ReadIPAddress(DataBuffer buffer, int offset, AddressType addressType) {
			// Any type other than IPv4 is read as a 16-byte address.
			int ipAddressLength = (addressType == AddressType.IPv4) ? 4 : 16;
            DataBuffer ipAddressBuffer = buffer.Subset(offset, ipAddressLength);
			string ipAddress = String.Empty;
			try {
				// If the bytes cannot be turned into an address, the exception is caught and the
				// all-zero address of the same family is returned instead.
				ipAddress = TransportAddress.SanitizeIPAddress(LocalNetwork.GetAddress(ipAddressBuffer.ToArray()));
			}
			catch (Exception) {
				if (addressType == AddressType.IPv4) {
					ipAddress = BlankIPv4Address;
				}
				else {
					ipAddress = BlankIPv6Address;
				}
			}
			return ipAddress;
		}
        /// <summary>
        /// Reads the XOR IP address.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="addressType">Type of the address.</param>
        /// <param name="transactionId">The transaction identifier.</param>
        /// <returns></returns>
		protected static string ReadXorIPAddress(DataBuffer buffer, int offset, AddressType addressType, DataBuffer transactionId) {
			int ipAddressLength = (addressType == AddressType.IPv4) ? 4 : 16;
			// The address is copied into a pooled buffer so the XOR does not change the message
			// buffer. The copy is freed before returning.
			DataBuffer ipAddressBuffer = _DataBufferPool.Take(ipAddressLength);
			ipAddressBuffer.Write(buffer.Subset(offset, ipAddressLength), 0);
			XorIPAddress(ipAddressBuffer, transactionId);
			string ipAddress = String.Empty;
			try {
				ipAddress = TransportAddress.SanitizeIPAddress(LocalNetwork.GetAddress(ipAddressBuffer.ToArray()));
			}
			catch (Exception) {
				if (addressType == AddressType.IPv4) {
					ipAddress = BlankIPv4Address;
				}
				else {
					ipAddress = BlankIPv6Address;
				}
			}
			ipAddressBuffer.Free();
			return ipAddress;
		}
		/// <summary>
		/// Writes the type of the address to.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="addressType">Type of the address.</param>
		protected static void WriteAddressType(DataBuffer buffer, int offset, AddressType addressType) {
			// For Unknown nothing is written, so the byte at offset keeps whatever it held before.
			if (addressType == AddressType.IPv4) {
				buffer.Write8(AddressFamily.IPv4, offset);
			}
			else if (addressType == AddressType.IPv6) {
				buffer.Write8(AddressFamily.IPv6, offset);
			}
		}
		/// <summary>
		/// Writes the port.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="port">The port.</param>
		protected void WritePort(DataBuffer buffer, int offset, int port) {
			buffer.Write16(port, offset);
		}
		/// <summary>
		/// Writes the XOR port.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="port">The port.</param>
		/// <param name="transactionId">The transaction identifier.</param>
		protected void WriteXorPort(DataBuffer buffer, int offset, int port, DataBuffer transactionId) {
			// The port must be written in plain form first, because XorPort then changes those
			// same two bytes in place.
			WritePort(buffer, offset, port);
			XorPort(buffer.Subset(offset, 2), transactionId);
		}
		/// <summary>
		/// Writes the IP address.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="addressType">Type of the address.</param>
		/// <param name="ipAddress">The IP address.</param>
		protected void WriteIPAddress(DataBuffer buffer, int offset, AddressType addressType, string ipAddress) {
			byte[] ipAddressBytes;
			try {
				// If the string cannot be converted, the all-zero bytes of the requested family
				// are written. That keeps the written size at 4 or 16 bytes, in line with the
				// value length the subclass reports.
				ipAddressBytes = LocalNetwork.GetAddressBytes(ipAddress);
			}
			catch (Exception) {
				if (addressType == AddressType.IPv4) {
					ipAddressBytes = BlankIPv4AddressBytes;
				}
				else {
					ipAddressBytes = BlankIPv6AddressBytes;
				}
			}
			buffer.WriteBytes(ipAddressBytes, offset);
		}
		/// <summary>
		/// Writes the XOR IP address.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="addressType">Type of the address.</param>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="transactionId">The transaction identifier.</param>
		protected void WriteXorIPAddress(DataBuffer buffer, int offset, AddressType addressType, string ipAddress, DataBuffer transactionId) {
			// The plain address is written first and then XORed in place. The span is 4 bytes for
			// IPv4 and 16 otherwise, which must match what WriteIPAddress wrote.
			WriteIPAddress(buffer, offset, addressType, ipAddress);
			XorIPAddress(buffer.Subset(offset, (addressType == AddressType.IPv4) ? 4 : 16), transactionId);
		}
		/// <summary>
		/// Xors the port.
		/// </summary>
		/// <param name="portBuffer">The port buffer.</param>
		/// <param name="transactionId">The transaction identifier.</param>
		private static void XorPort(DataBuffer portBuffer, DataBuffer transactionId) {
			// The loop runs over the port buffer's length, which is 2 for every caller here, so
			// only the first two cookie bytes are used.
			for (int i = 0; i < portBuffer.Length; i++) {
				portBuffer.Write8(portBuffer.Read8(i) ^ Message.MagicCookieBytes[i], i);
			}
		}
		/// <summary>
		/// Xors the IP address.
		/// </summary>
		/// <param name="ipAddressBuffer">The IP address buffer.</param>
		/// <param name="transactionId">The transaction identifier.</param>
		private static void XorIPAddress(DataBuffer ipAddressBuffer, DataBuffer transactionId) {
			//xor the ip address with the magic cookie
			for (int i = 0; i < Message.MagicCookieBytes.Length; i++) {
				// The first 4 bytes are XORed with the magic cookie; for IPv4 this covers the
				// whole address.
				ipAddressBuffer.Write8(ipAddressBuffer.Read8(i) ^ Message.MagicCookieBytes[i], i);
			}
			// A buffer longer than the cookie is treated as IPv6. Bytes 4 onward are XORed with
			// the transaction id, so a 12-byte id covers the remaining 12 bytes of a 16-byte
			// address.
			if (ipAddressBuffer.Length > Message.MagicCookieBytes.Length) {
				//address type is IPv6: xor the rest with the transaction id
				for (int i = 0; i < transactionId.Length; i++) {
					ipAddressBuffer.Write8(ipAddressBuffer.Read8(i + Message.MagicCookieBytes.Length) ^ transactionId.Read8(i), i + Message.MagicCookieBytes.Length);
				}
			}
		}
		/// <summary>
		/// Creates the attribute from value.
		/// </summary>
		/// <param name="typeValue">The type value.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="length">The length.</param>
		/// <param name="transactionId">The transaction identifier.</param>
		/// <param name="messageBuffer">The message buffer.</param>
		/// <returns></returns>
		private static Attribute CreateAttributeFromValue(int typeValue, DataBuffer buffer, int offset, int length, DataBuffer transactionId, DataBuffer messageBuffer) {

			//base
			if (typeValue == Attribute.AlternateServerType) {
				// Each type is handed to its own reader. Readers that need the value length, the
				// transaction id or the whole message receive it. A reader may return null, for
				// example AlternateServerAttribute when the address family is unknown.
				return AlternateServerAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.TransactionTransmitCounterType) {
				return TransactionTransmitCounterAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.ErrorCodeType) {
				return ErrorCodeAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.FingerprintType) {
				return FingerprintAttribute.ReadValueFrom(buffer, offset, messageBuffer);
			}
			if (typeValue == Attribute.MappedAddressType) {
				return MappedAddressAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.MessageIntegrityType) {
				return MessageIntegrityAttribute.ReadValueFrom(buffer, offset, length, messageBuffer);
			}
			if (typeValue == Attribute.NonceType) {
				return NonceAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.RealmType) {
				return RealmAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.SoftwareType) {
				return SoftwareAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.UnknownAttributesType) {
				return UnknownAttributesAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.UsernameType) {
				return UsernameAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.XorMappedAddressType) {
				return XorMappedAddressAttribute.ReadValueFrom(buffer, offset, transactionId);
			}

			//ice
			if (typeValue == Attribute.ControlledType) {
				return Ice.ControlledAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.ControllingType) {
				return Ice.ControllingAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.PriorityType) {
				return Ice.PriorityAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.UseCandidateType) {
				return Ice.UseCandidateAttribute.ReadValueFrom(buffer, offset);
			}

			//turn
			if (typeValue == Attribute.ChannelNumberType) {
				return Turn.ChannelNumberAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.ConnectionIdType) {
				return Turn.ConnectionIdAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.DataType) {
				return Turn.DataAttribute.ReadValueFrom(buffer, offset, length);
			}
			if (typeValue == Attribute.DontFragmentType) {
				return Turn.DontFragmentAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.EvenPortType) {
				return Turn.EvenPortAttribute.ReadValueFrom(buffer, offset);	
			}
			if (typeValue == Attribute.LifetimeType) {
				return Turn.LifetimeAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.RequestedTransportType) {
				return Turn.RequestedTransportAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.ReservationTokenType) {
				return Turn.ReservationTokenAttribute.ReadValueFrom(buffer, offset);
			}
			if (typeValue == Attribute.XorPeerAddressType) {
				return Turn.XorPeerAddressAttribute.ReadValueFrom(buffer, offset, transactionId);
			}
			if (typeValue == Attribute.XorRelayedAddressType) {
				return Turn.XorRelayedAddressAttribute.ReadValueFrom(buffer, offset, transactionId);
			}
			if (typeValue == Attribute.RequestedAddressFamilyType) {
				return Turn.RequestedAddressFamilyAttribute.ReadValueFrom(buffer, offset);
			}

			// Unrecognised type values produce null rather than an exception, so the caller
			// decides whether to skip the attribute.
			return null;
		}

		#endregion

        #region Methods

        /// <summary>
        /// Gets the length of the padding.
        /// </summary>
        /// <param name="valueLength">Length of the value.</param>
        /// <returns></returns>
        public int GetPaddingLength(int valueLength) {
            // Pads the value up to the next multiple of 4 bytes. For example, a value length of 5
            // gives 3, 8 gives 0 and 0 gives 0.
            int paddingLength = (4 - (valueLength % 4)) % 4;
            return paddingLength;
        }
        /// <summary>
        /// Gets the length.
        /// </summary>
        /// <returns></returns>
        public int GetLength() {
            int valueLength = GetValueLength();
            // The total is header plus value plus padding. For example, a 5-byte value gives 4 + 5
            // + 3 = 12.
            return (HeaderSize + GetValueLength()) + GetPaddingLength(valueLength);
        }
        /// <summary>
        /// Writes to.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        public void WriteTo(DataBuffer buffer, int offset) {
	        int type = TypeValue;
	        int valueLength = GetValueLength();
	        int paddingLength = GetPaddingLength(valueLength);
	        // Each Write16 advances offset past the 2 bytes it wrote, so the value starts right
	        // after the header.
	        buffer.Write16(type, offset, out offset);
	        // The length field holds the unpadded value length; padding is never counted in it.
	        buffer.Write16(valueLength, offset, out offset);
	        WriteValueTo(buffer, offset);
	        offset += valueLength;
	        // Padding bytes are set to zero so no leftover buffer content is sent.
	        if (paddingLength > 0) {
		        //add the padding
		        buffer.Set(0x00, offset, paddingLength);
	        }
        }
        /// <summary>
        /// Writes to.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="offsetPlus">The offset plus.</param>
        public void WriteTo(DataBuffer buffer, int offset, out int offsetPlus) {
            // offsetPlus is computed from GetLength before writing, so it points past the value
            // and its padding.
            offsetPlus = offset + GetLength();
            WriteTo(buffer, offset);
        }
        /// <summary>
        /// Reads from.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="transactionId">The transaction identifier.</param>
        /// <param name="messageBuffer">The message buffer.</param>
        /// <returns></returns>
        public static Attribute ReadFrom(DataBuffer buffer, int offset, DataBuffer transactionId, DataBuffer messageBuffer) {
	        // After both reads, offset points at the value. valueLength is the unpadded length
	        // passed on to the type-specific readers.
	        int type = buffer.Read16(offset, out offset);
	        int valueLength = buffer.Read16(offset, out offset);
	        Attribute attribute = CreateAttributeFromValue(type, buffer, offset, valueLength, transactionId, messageBuffer);
            if (attribute != null) {
                return attribute;
            }
	        return null;
        }
        /// <summary>
        /// Reads from.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="offsetPlus">The offset plus.</param>
        /// <param name="transactionId">The transaction identifier.</param>
        /// <param name="messageBuffer">The message buffer.</param>
        /// <returns></returns>
        public static Attribute ReadFrom(DataBuffer buffer, int offset, out int offsetPlus, DataBuffer transactionId, DataBuffer messageBuffer) {
            // NextLength returns -1 when fewer than 4 header bytes remain, and that -1 is then
            // added into offsetPlus.
            offsetPlus = offset + NextLength(buffer, offset);
            return ReadFrom(buffer, offset, transactionId, messageBuffer);
        }

        /// <summary>
        /// Receives the next attribute's length from this buffer, if any are present.
        /// </summary>
        /// <param name="buffer">The full byte stream contained in the message.</param>
        /// <param name="offset">Byte offset relative to this message's start which, if an attribute begins, is the start of that attribute.</param>
        /// <returns>Returns the length of the next attribute, if any. May return -1 if the buffer does not contain at least four
        /// bytes of valid attribute header information.</returns>
        public static int NextLength(DataBuffer buffer, int offset) {
            //make sure the entire attributes header exists in the buffer
            if (offset + HeaderSize > buffer.Length)
                return -1;

	        // The value length from the header is rounded up to a multiple of 4. For example, a
	        // value length of 5 gives 4 + 5 = 9, which becomes 12.
	        int nextLength = HeaderSize + buffer.Read16(offset + 2);
	        //padding
	        while ((nextLength % 4) != 0) {
		        nextLength++;
	        }
            return nextLength;
        }

        #endregion
    }
}
