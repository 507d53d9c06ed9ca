using System;

namespace VALMEBEX.IceLink.Stun.Ice
{
    /// <summary>
    /// The use candidate STUN attribute.
    /// </summary>
    public class UseCandidateAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.UseCandidateType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public UseCandidateAttribute()
        {
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new UseCandidateAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            // This attribute has no value, so the buffer is not read.
            return new UseCandidateAttribute
            {
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // A zero length means only the header is written, and its presence is the signal.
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
            return string.Format("USE-CANDIDATE");
        }
    }
}
