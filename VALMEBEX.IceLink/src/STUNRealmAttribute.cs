using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN realm attribute.
    /// </summary>
    public class STUNRealmAttribute : STUNAttribute
    {
        private STUNRealmAttribute() { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value">The value.</param>
        public STUNRealmAttribute(string value)
        {
            Value = value;
        }

        private string _Value = null;
        /// <summary>
        /// The value.
        /// </summary>
        public string Value
        {
            get { return _Value; }
            set
            {
                // Values of 128 characters or more are rejected, so 127 is the maximum. The count
                // is in characters, not UTF-8 bytes, so multi-byte text can encode to more than
                // 127 bytes.
                if (value.Length > 127)
                {
                    throw new Exception("value must have fewer than 128 characters.");
                }
                _Value = value;
            }
        }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNRealmAttribute FromValueBytes(byte[] valueBytes)
        {
            // Trim runs first, then trailing NULs are removed one at a time. Whitespace that sat
            // before those NULs is left in place.
            var value = Encoding.UTF8.GetString(valueBytes, 0, valueBytes.Length).Trim();
            while (value.EndsWith("\0"))
            {
                value = value.Substring(0, value.Length - 1);
            }
            // Assigning through the setter means a received realm over 127 characters throws
            // rather than being accepted.
            return new STUNRealmAttribute()
            {
                Value = value
            };
        }

        internal override byte[] GetValueBytes()
        {
            // The output is raw UTF-8 with no padding. Any alignment is left to the caller.
            return Encoding.UTF8.GetBytes(Value);
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("REALM {0}", Value);
        }
    }
}
