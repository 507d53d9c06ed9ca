using System;
using System.Linq;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN mapped address attribute.
    /// </summary>
    public class MappedAddressAttribute : Attribute
    {
        #region Base Properties

        /// <summary>
        /// Gets or sets the IP address.
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The IP address.</para>
        /// </remarks>
        public string IPAddress { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The port.</para>
        /// </remarks>
        public int Port { get; set; }

        #endregion

        #region Implement VALMEBEX.IceLink.Attribute

        /// <summary>
        /// The type of this attribute.
        /// </summary>
        public override int TypeValue
        {
            get { return MappedAddressType; }
        }

        #endregion

        #region (de)serialization drivers

        private MappedAddressAttribute()
        {
        }

        /// <summary>
        /// Creates a new instance of the MappedAddressAttribute class.
        /// </summary>
        /// 
        /// <param name="ipAddress">the IP addres represented by this MAPPED-ADDRESS attribute</param>
        /// <param name="port">the port represented by this MAPPED-ADDRESS attribute</param>
        public MappedAddressAttribute(string ipAddress, int port)
        {
            // The address is sanitized on the way in, so later writes and ToString use the
            // normalized form.
            IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
            Port = port;
        }

        /// <summary>
        /// Reads the value of the mapped address attribute from a buffer at the
        ///             specified offset and creates a new instance of the MappedAddressAttribute
        ///             class with that value.
        /// </summary>
        /// 
        /// <param name="buffer">the buffer to read from</param>
        /// <param name="offset">the offset at which to begin reading</param>
        /// 
        /// <returns>A MappedAddressAttribute instance.</returns>
        public static MappedAddressAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            // The family byte comes after a single ignored leading byte, and the port comes after
            // the family byte.
            AddressType addressType = ReadAddressType(buffer, offset + 1);
            if (addressType == AddressType.Unknown)
            {
                // An unknown family gives null instead of an attribute, so callers must check for
                // null before using the result.
                return null;
            }

            // MSB: 1 byte ignored
            // 1 byte address family (see AddressType)
            //    x00 (unknown):      no more data, return null
            //    x01 (IPv4):       4 bytes
            //    x02 (IPv6):      16 bytes
            // 2 bytes Port
            // 4 or 16 bytes IP address depending on address family
            return new MappedAddressAttribute()
            {
                Port = ReadPort(buffer, offset + 2),
                IPAddress = ReadIPAddress(buffer, offset + 4, addressType)
            };
        }

        /// <summary>
        /// Gets the length of the value in bytes.
        /// </summary>
        /// 
        /// <returns>The length of the value in bytes.</returns>
        protected override int GetValueLength()
        {
            // The value is 8 bytes for IPv4 (4-byte header plus 4 address bytes). Every other type
            // is sized as IPv6, 4 plus 16, giving 20 bytes.
            if (LocalNetwork.GetAddressType(IPAddress) == AddressType.IPv4)
            {
                return 8;
            }
            else
            {
                return 20;
            }
        }

        /// <summary>
        /// Write this attribute's value into a buffer at the specified offset.
        /// </summary>
        /// 
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            AddressType addressType = LocalNetwork.GetAddressType(IPAddress);

            // 1 byte ignored
            // 1 byte address family (see AddressType)
            //    x00 (unknown):      no more data, return null
            //    x01 (IPv4):       4 bytes
            //    x02 (IPv6):      16 bytes
            // 2 bytes Port
            // 4 or 16 bytes IP address depending on address family
            buffer.Write8(0, offset);
            WriteAddressType(buffer, offset + 1, addressType);
            WritePort(buffer, offset + 2, Port);
            // WriteAddressType and WriteIPAddress both take the addressType worked out once above,
            // so the family byte and the address bytes always agree with each other.
            WriteIPAddress(buffer, offset + 4, addressType, IPAddress);
        }

        #endregion

        /// <summary>
        /// Returns a human-readable string representation of this instance.
        /// </summary>
        /// 
        /// <returns>A string that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("MAPPED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
        }
    }
}
