using System;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// The reservation token STUN attribute.
    /// </summary>
    public class ReservationTokenAttribute : Attribute
    {
        #region Properties

        public DataBuffer Token { get; set; }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.ReservationTokenType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public ReservationTokenAttribute(DataBuffer token)
        {
            // A token of any length other than 8 throws, and this applies both to caller input and
            // to values read from the wire.
            if (token.Length != 8)
            {
                throw new Exception("token must be 8 bytes.");
            }
            Token = token;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new ReservationTokenAttribute ReadValueFrom(DataBuffer buffer, int offset)
        {
            // Exactly 8 bytes are taken whatever the header length says, so this read always
            // passes the length check in the constructor.
            return new ReservationTokenAttribute(
                buffer.Subset(offset, 8)
            );
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // The value length is fixed at 8 bytes, matching the check in the constructor.
            return 8;
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            buffer.Write(Token, offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("RESERVATION-TOKEN {0}", Token.ToHexString());
        }
    }
}
