using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN RESERVATION-TOKEN attribute.
    /// </summary>
    public class STUNReservationTokenAttribute : STUNAttribute
    {
        /// <summary>
        /// Create a STUN RESERVATION-TOKEN attribute.
        /// </summary>
        public STUNReservationTokenAttribute(byte[] token)
        {
            // A null token throws NullReferenceException before this check.
            if (token.Length != 8)
            {
                throw new Exception("token must be 8 bytes.");
            }
            Token = token;
        }

        /// <summary>
        /// The token.
        /// </summary>
        public byte[] Token
        {
            get;
            set;
        }

        /// <summary>
        /// Parse a STUN RESERVATION-TOKEN attribute from value bytes.
        /// </summary>
        public static STUNReservationTokenAttribute FromValueBytes(byte[] valueBytes)
        {
            // Values of any length other than 8 are rejected rather than throwing.
            if (valueBytes == null || valueBytes.Length != 8)
            {
                return null;
            }
            return new STUNReservationTokenAttribute(valueBytes);
        }

        internal override byte[] GetValueBytes()
        {
            // Returns the stored array itself, so callers share it with the attribute.
            return Token;
        }

        /// <summary>
        /// Output a string representation.
        /// </summary>
        public override string ToString()
        {
            return string.Format("RESERVATION-TOKEN {0}", BitAssistant.GetHexString(Token));
        }
    }
}
