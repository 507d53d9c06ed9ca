using System;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// The username STUN attribute.
    /// </summary>
    public class UsernameAttribute : Attribute
    {
        #region Fields

        private string _Value;

        #endregion

        #region Properties

        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // From RFC 5389 (https://tools.ietf.org/html/rfc5389#section-15.3):
                //
                // "username: A UTF-8 [RFC3629] encoded sequence of less than 513 bytes, and that has been processed with SASLprep [RFC4013]."

                if (Utf8.GetByteCount(value) > 512)
                {
                    throw new Exception("value may not exceed 512 bytes in UTF-8 encoding.");
                }
                _Value = value;
            }
        }

        /// <summary>
        /// The STUN type.
        /// </summary>
        public override int TypeValue
        {
            get
            {
                return Attribute.UsernameType;
            }
        }

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        private UsernameAttribute()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public UsernameAttribute(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Read an attribute value from a buffer at an offset.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
		public static new UsernameAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
        {
            // Trim plus the loop below removes surrounding whitespace and trailing NUL bytes, so
            // padded input decodes to the bare name; a name that really ends in whitespace does
            // not survive a round trip.
            string value = Utf8.Decode(buffer.Data, buffer.Index + offset, length).Trim();
            while (value.EndsWith("\0", StringComparison.Ordinal))
            {
                value = value.Substring(0, value.Length - 1);
            }
            // Assigning through the Value setter re-applies the 512-byte limit, so a longer
            // decoded username throws here instead of producing an attribute.
            return new UsernameAttribute
            {
                Value = value
            };
        }

        /// <summary>
        /// Gets the length for the attribute's value (excluding the 4-byte type/length header).
        /// </summary>
        /// <returns></returns>
        protected override int GetValueLength()
        {
            // This must match the byte count of the encoded Value written below, or the length
            // header will disagree with the payload.
            return Utf8.GetByteCount(Value);
        }

        /// <summary>
        /// Writes the attribute's value at a specific offset in a specific buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            // - Username: (length == Length)
            buffer.WriteBytes(Utf8.Encode(Value), offset);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("USERNAME {0}", Value);
        }
    }
}
