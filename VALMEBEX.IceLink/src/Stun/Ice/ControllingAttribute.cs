using System;

namespace VALMEBEX.IceLink.Stun.Ice
{
    /// <summary>
    /// The controlling STUN attribute.
    /// </summary>
    public class ControllingAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The value.
        /// </summary>
        public long Value { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.ControllingType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private ControllingAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ControllingAttribute(long value)
        {
            Value = value;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new ControllingAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new ControllingAttribute
            {
                Value = buffer.Read64(offset)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The length is fixed at 8 bytes.
            return 8;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // All 64 bits are written, so the value round-trips unchanged.
            buffer.Write64(Value, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("ICE-CONTROLLING {0}", Value.ToString());
        }
    }
}
