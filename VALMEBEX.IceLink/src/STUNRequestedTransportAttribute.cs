namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN REQUESTED-TRANSPORT attribute.
    /// </summary>
    public class STUNRequestedTransportAttribute : STUNAttribute
    {
        /// <summary>
        /// IP protocol numbers: 6 is TCP, 17 is UDP.
        /// </summary>
        private static byte _TcpProtocol = 6;

        private static byte _UdpProtocol = 17;

        /// <summary>
        /// Create a STUN REQUESTED-TRANSPORT attribute.
        /// </summary>
        public STUNRequestedTransportAttribute(byte protocol)
        {
            Protocol = protocol;
        }

        /// <summary>
        /// The protocol.
        /// </summary>
        public byte Protocol
        {
            get;
            set;
        }

        /// <summary>
        /// The UDP protocol.
        /// </summary>
        public static byte UdpProtocol
        {
            get { return _UdpProtocol; }
        }

        /// <summary>
        /// The TCP protocol.
        /// </summary>
        public static byte TcpProtocol
        {
            get { return _TcpProtocol; }
        }

        /// <summary>
        /// Parse a STUN REQUESTED-TRANSPORT attribute from value bytes.
        /// </summary>
        public static STUNRequestedTransportAttribute FromValueBytes(byte[] valueBytes)
        {
            if (valueBytes == null || valueBytes.Length < 1)
            {
                return null;
            }
            return new STUNRequestedTransportAttribute(valueBytes[0]);
        }

        internal override byte[] GetValueBytes()
        {
            ByteCollection bytes = new ByteCollection();
            bytes.Add(Protocol);
            // One protocol byte and three zero bytes keep the value at 4 bytes.
            bytes.AddRange(new byte[] { 0x00, 0x00, 0x00 });
            return bytes.ToArray();
        }

        /// <summary>
        /// Output a string representation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("REQUESTED-TRANSPORT {0}", Protocol.ToString());
        }
    }
}
