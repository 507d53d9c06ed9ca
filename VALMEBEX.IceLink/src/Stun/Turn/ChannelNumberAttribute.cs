using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The channel-number STUN attribute.
    /// </summary>
    public class ChannelNumberAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// The channel number.
        /// </summary>
        public int ChannelNumber { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.ChannelNumberType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private ChannelNumberAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ChannelNumberAttribute(int channelNumber)
        {
            // Only the low 16 bits of the number are written.
            ChannelNumber = channelNumber;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new ChannelNumberAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new ChannelNumberAttribute
            {
                ChannelNumber = buffer.Read16(offset)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is always 4 bytes: a 2-byte channel number followed by 2 zero bytes.
            return 4;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Channel Number
            buffer.Write16(ChannelNumber, offset, out offset);

            // - RFFU = 0
            buffer.Write16(0, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("CHANNEL-NUMBER {0}", ChannelNumber.ToString());
        }
    }
}
