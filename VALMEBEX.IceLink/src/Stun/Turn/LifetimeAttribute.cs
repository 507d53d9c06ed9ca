using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The lifetime STUN attribute.
    /// </summary>
    public class LifetimeAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Values larger than 32 bits are not preserved when written.
        /// </summary>
        public long Lifetime { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.LifetimeType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private LifetimeAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public LifetimeAttribute(long lifetime)
        {
            Lifetime = lifetime;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new LifetimeAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new LifetimeAttribute
            {
                Lifetime = buffer.Read32(offset)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is fixed at 4 bytes, so Lifetime must fit in 32 bits to round-trip.
            return 4;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            buffer.Write32(Lifetime, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("LIFETIME {0}", Lifetime.ToString());
        }
    }
}
