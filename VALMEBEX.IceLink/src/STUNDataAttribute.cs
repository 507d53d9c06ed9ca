using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a TURN DATA attribute.
    /// </summary>
	public class STUNDataAttribute : STUNAttribute
    {
        // Reserve default constructor.
        private STUNDataAttribute()
        {
        }

        /// <summary>
        /// Constructs a STUN DATA attribute.
        /// </summary>
        /// <param name="data">The data.</param>
        public STUNDataAttribute(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
		public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// Parses a STUN DATA attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns></returns>
        public static STUNDataAttribute FromValueBytes(byte[] valueBytes)
        {
            // The value bytes are kept as the payload array itself, not a copy.
            return new STUNDataAttribute()
            {
                Data = valueBytes
            };
        }

        /// <summary>
        /// Gets the value bytes of the STUN DATA attribute.
        /// </summary>
        /// <returns></returns>
        internal override byte[] GetValueBytes()
        {
            // Returns the held array, so later changes to Data change what is serialized.
            return Data;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents the attribute.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents the attribute.
        /// </returns>
        public override string ToString()
        {
            // Throws if Data is null.
            return string.Format("DATA ({0} bytes)", Data.Length.ToString());
        }
    }
}
