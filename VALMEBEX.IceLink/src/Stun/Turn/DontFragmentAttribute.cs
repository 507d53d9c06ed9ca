using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The don't fragment STUN attribute.
    /// </summary>
    public class DontFragmentAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.DontFragmentType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public DontFragmentAttribute()
        {
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new DontFragmentAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            // This attribute has no value, so nothing is read from the buffer.
            return new DontFragmentAttribute
            {
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // A zero length means only the 4-byte header is emitted; its presence alone carries
            // the meaning.
            return 0;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("DONT-FRAGMENT");
        }
    }
}
