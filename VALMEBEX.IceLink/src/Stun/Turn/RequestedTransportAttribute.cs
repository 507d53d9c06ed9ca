using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The requested transport STUN attribute.
    /// </summary>
    public class RequestedTransportAttribute : Attribute
    {
        #region Fields

        /// <summary>
        /// 6 and 17 are the IP protocol numbers for TCP and UDP, which is what this byte carries.
        /// </summary>
        private static int _TcpProtocol = 6;
        private static int _UdpProtocol = 17;
        
        #endregion

        #region Properties

        /// <summary>
        /// The protocol.
        /// </summary>
        public int Protocol { get; set; }

        /// <summary>
        /// The UDP protocol ID.
        /// </summary>
        public static int UdpProtocol
        {
            get
            {
                return _UdpProtocol;
            }
        }

        /// <summary>
        /// The TCP protocol ID.
        /// </summary>
        public static int TcpProtocol
        {
            get
            {
                return _TcpProtocol;
            }
        }
        
        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.RequestedTransportType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public RequestedTransportAttribute(int protocol)
        {
            Protocol = protocol;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new RequestedTransportAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new RequestedTransportAttribute(
                buffer.Read8(offset)
            );
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is always 4 bytes: the protocol byte plus 24 zero bits.
            return 4;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Protocol
            buffer.Write8(Protocol, offset, out offset);

            // - RFFU
            buffer.Write24(0, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("REQUESTED-TRANSPORT {0}", Protocol.ToString());
        }
    }
}
