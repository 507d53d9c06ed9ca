namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN DONT-FRAGMENT attribute.
    /// </summary>
    public class STUNDontFragmentAttribute : STUNAttribute
    {
        /// <summary>
        /// Create a STUN DONT-FRAGMENT attribute.
        /// </summary>
        public STUNDontFragmentAttribute()
        {
        }

        /// <summary>
        /// Parse a STUN DONT-FRAGMENT attribute from value bytes.
        /// </summary>
        public static STUNDontFragmentAttribute FromValueBytes(byte[] valueBytes)
        {
            // The attribute carries no value; any value bytes are ignored.
            return new STUNDontFragmentAttribute();
        }

        internal override byte[] GetValueBytes()
        {
            return new byte[] { };
        }

        /// <summary>
        /// Output a string representation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("DONT-FRAGMENT");
        }
    }
}
