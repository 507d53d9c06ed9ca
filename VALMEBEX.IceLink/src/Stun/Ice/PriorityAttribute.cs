using System;

namespace VALMEBEX.IceLink.Stun.Ice
{
    /// <summary>
    /// The priority STUN attribute.
    /// </summary>
    public class PriorityAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Only the low 32 bits of this value are encoded.
        /// </summary>
        public long Priority { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.PriorityType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private PriorityAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public PriorityAttribute(long priority)
        {
            Priority = priority;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new PriorityAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new PriorityAttribute
            {
                Priority = buffer.Read32(offset)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is fixed at 4 bytes, so a Priority wider than 32 bits does not round-trip.
            return 4;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Priority
            buffer.Write32(Priority, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("PRIORITY {0}", Priority.ToString());
        }
    }
}
