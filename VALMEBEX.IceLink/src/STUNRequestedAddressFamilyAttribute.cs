namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN requested address family attribute.
    /// </summary>
    public class STUNRequestedAddressFamilyAttribute : STUNAttribute
    {
        private STUNRequestedAddressFamilyAttribute()
        {
        }

        /// <summary>
        /// Create a STUN requested address family attribute.
        /// </summary>
        /// <param name="addressFamily">The address family.</param>
        public STUNRequestedAddressFamilyAttribute(int addressFamily)
        {
            AddressFamily = addressFamily;
        }

        /// <summary>
        /// The address family.
        /// </summary>
        public int AddressFamily
        {
            get;
            set;
        }

        /// <summary>
        /// Parse a STUN requested address family attribute from value bytes.
        /// </summary>
        public static STUNRequestedAddressFamilyAttribute FromValueBytes(byte[] valueBytes)
        {
            if (valueBytes == null || valueBytes.Length < 1)
            {
                return null;
            }
            STUNRequestedAddressFamilyAttribute attribute = new STUNRequestedAddressFamilyAttribute();
            // Only the first value byte is read; the 3 padding bytes are ignored.
            attribute.AddressFamily = valueBytes[0];
            return attribute;
        }

        internal override byte[] GetValueBytes()
        {
            // One family byte plus three zero bytes pad the value to 4 bytes.
            return new byte[] {BitAssistant.CastByte(AddressFamily), 0, 0, 0};
        }

        /// <summary>
        /// Output a string representation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("REQUESTED-ADDRESS-FAMILY {0}", AddressFamily.ToString());
        }
    }
}
