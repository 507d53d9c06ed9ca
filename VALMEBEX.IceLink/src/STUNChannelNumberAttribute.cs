using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents a STUN CHANNEL-NUMBER attribute.
    /// </summary>
    public class STUNChannelNumberAttribute : STUNAttribute
    {
        // Reserve parameterless constructor.
        private STUNChannelNumberAttribute()
        {
        }

        /// <summary>
        /// Constructs a STUN CHANNEL-NUMBER attribute.
        /// </summary>
        /// <param name="channelNumber">The channel number.</param>
        public STUNChannelNumberAttribute(int channelNumber)
        {
            ChannelNumber = channelNumber;
        }

        /// <summary>
        /// Gets or sets the channel number.
        /// </summary>
        public int ChannelNumber
        {
            get;
            set;
        }

        /// <summary>
        /// Parses a STUN CHANNEL-NUMBER attribute from a set of value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns></returns>
        public static STUNChannelNumberAttribute FromValueBytes(byte[] valueBytes)
        {
            // Only the first two bytes are read; the remaining two are padding.
            return new STUNChannelNumberAttribute()
            {
                ChannelNumber = Binary.FromBytes16(valueBytes, 0, false)
            };
        }

        /// <summary>
        /// Gets the value bytes of the STUN CHANNEL-NUMBER attribute.
        /// </summary>
        /// <returns></returns>
        internal override byte[] GetValueBytes()
        {
            // The value is 4 bytes: a 2-byte channel number followed by 2 zero bytes, e.g. 0x4000
            // gives 40 00 00 00.
            var valueBytes = new byte[4];
            var numberBytes = Binary.ToBytes16(ChannelNumber, false);
            Array.Copy(numberBytes, 0, valueBytes, 0, 2);
            return valueBytes;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents the attribute.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents the attribute.
        /// </returns>
        public override string ToString()
        {
            return string.Format("CHANNEL-NUMBER {0}", ChannelNumber.ToString());
        }
    }
}
