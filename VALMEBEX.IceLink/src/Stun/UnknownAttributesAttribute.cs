using System;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// The unknown attr STUN attribute.
    /// </summary>
    public class UnknownAttributesAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Each entry is written as 2 bytes, so only the low 16 bits of each value reach the wire.
        /// </summary>
        public int[] Types { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.UnknownAttributesType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public UnknownAttributesAttribute()
        {
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new UnknownAttributesAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
        {
            // Each type occupies 2 bytes, so an odd length drops its final byte; for example a
            // length of 6 yields 3 types and a length of 7 also yields 3.
            int[] types = new int[length / 2];
            for (int i = 0; i < types.Length; i += 1)
            {
                // Read16 advances offset through its out parameter, so each pass reads the next
                // 2-byte slot without any separate index arithmetic.
                types[i] = buffer.Read16(offset, out offset);
            }
            return new UnknownAttributesAttribute
            {
                Types = types
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // - Attribute Types: (length == * 2)
            return Types.Length * 2;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Attribute Types: (length == * 2)
            foreach (int type in Types)
            {
                // Each write moves offset on by 2, which keeps the output in the same order as
                // Types.
                buffer.Write16(type, offset, out offset);
            }
        }
    }
}
