using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The requested address family STUN attribute.
    /// </summary>
    public class RequestedAddressFamilyAttribute : Attribute
    {
        #region Properties

        public int AddressFamily { get; set; }
        
        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.RequestedAddressFamilyType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private RequestedAddressFamilyAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="addressFamily"></param>
        public RequestedAddressFamilyAttribute(int addressFamily)
        {
            AddressFamily = addressFamily;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new RequestedAddressFamilyAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            return new RequestedAddressFamilyAttribute
            {
                AddressFamily = buffer.Read8(offset)
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value is fixed at 4 bytes: a 1-byte family plus 3 zero bytes.
            return 4;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Family
            buffer.Write8(AddressFamily, offset, out offset);

            // - RFFU
            buffer.Write24(0, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("REQUESTED-ADDRESS-FAMILY {0}", AddressFamily.ToString());
        }
    }
}
