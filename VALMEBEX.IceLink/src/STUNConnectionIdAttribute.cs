namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN CONNECTION-ID attribute.
    /// </summary>
    public class STUNConnectionIdAttribute : STUNAttribute
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        private STUNConnectionIdAttribute()
        {
        }

        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        /// <param name="connectionId">The connection ID.</param>
        public STUNConnectionIdAttribute(long connectionId)
        {
            ConnectionId = connectionId;
        }

        /// <summary>
        /// Gets or sets the connection ID.
        /// </summary>
        public long ConnectionId { get; set; }

        /// <summary>
        /// Creates an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        public static STUNConnectionIdAttribute FromValueBytes(byte[] valueBytes)
        {
            STUNConnectionIdAttribute scia = new STUNConnectionIdAttribute();
            // Reads a 4-byte network-order value, so valueBytes must hold at least four bytes.
            scia.ConnectionId = BitAssistant.ToLongFromIntegerNetwork(valueBytes, 0);
            return scia;
        }

        internal override byte[] GetValueBytes()
        {
            // Only the low 32 bits are written, so larger values do not round-trip.
            return BitAssistant.GetIntegerBytesFromLongNetwork(this.ConnectionId);
        }

        /// <summary>
        /// Gets the string representation of the instance.
        /// </summary>
        /// <returns>The string representation of the instance.</returns>
        public override string ToString()
        {
            return string.Format("CONNECTION-ID {0}", this.ConnectionId.ToString());
        }
    }
}
