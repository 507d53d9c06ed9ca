using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN UNKNOWN-ATTRIBUTES attribute: the types a server did not understand.
    /// </summary>
    public class STUNUnknownAttributesAttribute : STUNAttribute
    {
        private STUNUnknownAttributesAttribute() { }

        /// <summary>
        /// The attribute types.
        /// </summary>
        public int[] Types { get; set; }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNUnknownAttributesAttribute FromValueBytes(byte[] valueBytes)
        {
            // Two bytes per type; an odd trailing byte is dropped.
            int[] types = new int[valueBytes.Length / 2];
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = BitAssistant.ToIntegerFromShortNetwork(valueBytes, i * 2);
            }
            return new STUNUnknownAttributesAttribute()
            {
                Types = types
            };
        }

        internal override byte[] GetValueBytes()
        {
            var bc = new ByteCollection();
            foreach (int type in Types)
            {
                bc.AddRange(BitAssistant.GetShortBytesFromIntegerNetwork(type));
            }
            return bc.ToArray();
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return "UNKNOWN-ATTRIBUTES";
        }
    }
}
