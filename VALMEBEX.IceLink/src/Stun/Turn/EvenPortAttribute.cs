using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The even port STUN attribute.
    /// </summary>
    public class EvenPortAttribute : Attribute
    {
        #region Properties

        public bool ReserveNextHigher { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.EvenPortType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private EvenPortAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public EvenPortAttribute(bool reserveNextHigher)
        {
            ReserveNextHigher = reserveNextHigher;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new EvenPortAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new EvenPortAttribute
            {
                ReserveNextHigher = ((buffer.Read8(offset) & 0x80) == 0x80)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is a single byte holding the flag bit, 0x80 when set and 0x00 otherwise.
            return 1;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - R Flag and RFFU
            buffer.Write8(ReserveNextHigher ? 0x80 : 0x00, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("EVEN-PORT ({0}reserve next higher)", ReserveNextHigher ? "" : "don't ");
        }
    }
}
