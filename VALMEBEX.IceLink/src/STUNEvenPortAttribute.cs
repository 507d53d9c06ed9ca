namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN EVEN-PORT attribute.
    /// </summary>
    public class STUNEvenPortAttribute : STUNAttribute
    {
        private STUNEvenPortAttribute()
        {
        }

        /// <summary>
        /// Create a STUN EVEN-PORT attribute.
        /// </summary>
        public STUNEvenPortAttribute(bool reserveNextHigher)
        {
            ReserveNextHigher = reserveNextHigher;
        }

        /// <summary>
        /// True for reserving the next higher port.
        /// </summary>
        public bool ReserveNextHigher;

        /// <summary>
        /// Parse a STUN EVEN-PORT attribute from value bytes.
        /// </summary>
        public static STUNEvenPortAttribute FromValueBytes(byte[] valueBytes)
        {
            if (valueBytes == null || valueBytes.Length < 1)
            {
                return null;
            }
            STUNEvenPortAttribute attribute = new STUNEvenPortAttribute();
            // Only the top bit of the first byte is the reserve flag; other bits are ignored.
            attribute.ReserveNextHigher = (valueBytes[0] & 0x80) == 0x80;
            return attribute;
        }

        internal override byte[] GetValueBytes()
        {
            // A single byte, so the encoder relies on 4-byte padding applied around the value.
            return new byte[] {ReserveNextHigher ? (byte)0x80 : (byte)0x00};
        }

        /// <summary>
        /// Output a string representation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("EVEN-PORT ({0}reserve next higher)", ReserveNextHigher ? string.Empty : "don't ");
        }
    }
}
