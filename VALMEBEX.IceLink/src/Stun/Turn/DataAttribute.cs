using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The data STUN attribute.
    /// </summary>
    public class DataAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The data.
        /// </summary>
        public DataBuffer Data { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.DataType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private DataAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DataAttribute(DataBuffer data)
        {
            Data = data;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new DataAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
        {
            return new DataAttribute
            {
                Data = buffer.Subset(offset, length)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The length equals the payload size; Data must be non-null before serializing.
            return Data.Length;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // The whole Data buffer is copied, so its Length must match the value reported by
            // GetValueLength above.
            buffer.Write(Data, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("DATA ({0} bytes)", Data.Length.ToString());
        }
    }
}
