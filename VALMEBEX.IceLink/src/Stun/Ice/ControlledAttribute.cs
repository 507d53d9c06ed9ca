using System;

namespace VALMEBEX.IceLink.Stun.Ice
{
    /// <summary>
    /// The controlled STUN attribute.
    /// </summary>
    public class ControlledAttribute : Attribute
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
                return Attribute.ControlledType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private ControlledAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ControlledAttribute(long value)
        {
            Value = value;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new ControlledAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new ControlledAttribute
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
            // The length is a fixed 8 bytes.
            return 8;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // The value is written as 64 bits, and the full long round-trips.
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
            return string.Format("ICE-CONTROLLED {0}", Value.ToString());
        }
    }
}
