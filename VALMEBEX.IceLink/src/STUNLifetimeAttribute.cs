using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a TURN Lifetime attribute.
    /// </summary>
    public class STUNLifetimeAttribute : STUNAttribute
    {
        // Reserve default constructor.
        private STUNLifetimeAttribute()
        {
        }

        /// <summary>
        /// Constructs a STUN LIFETIME attribute.
        /// </summary>
        /// <param name="lifetime">The lifetime.</param>
        public STUNLifetimeAttribute(int lifetime)
        {
            Lifetime = lifetime;
        }

        /// <summary>
        /// Gets or sets the lifetime.
        /// </summary>
        public int Lifetime
        {
            get;
            set;
        }

        /// <summary>
        /// Parses a STUN LIFETIME attribute from a set of value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns></returns>
        public static STUNLifetimeAttribute FromValueBytes(byte[] valueBytes)
        {
            // Reads a 4-byte network-order integer from offset 0; shorter input cannot be parsed.
            return new STUNLifetimeAttribute()
            {
                Lifetime = BitAssistant.ToIntegerNetwork(valueBytes, 0)
            };
        }

        /// <summary>
        /// Gets the value bytes of the STUN LIFETIME attribute.
        /// </summary>
        /// <returns></returns>
        internal override byte[] GetValueBytes()
        {
            // Always 4 bytes in network order.
            return BitAssistant.GetIntegerBytesNetwork(Lifetime);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents the attribute.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents the attribute.
        /// </returns>
        public override string ToString()
        {
            return string.Format("LIFETIME {0}", Lifetime.ToString());
        }
    }
}
