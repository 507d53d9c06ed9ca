using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN username attribute.
    /// </summary>
    public class STUNUsernameAttribute : STUNAttribute
    {
        private STUNUsernameAttribute() { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value">The value.</param>
        public STUNUsernameAttribute(string value)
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
                // Unlike realm and nonce, this limit is in encoded bytes, not characters. For
                // example, 200 three-byte characters make 600 bytes and are rejected.
                if (System.Text.Encoding.UTF8.GetByteCount(value) > 512)
                {
                    throw new Exception("value may not exceed 512 bytes in UTF-8 encoding.");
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
        public static STUNUsernameAttribute FromValueBytes(byte[] valueBytes)
        {
            // Trim runs first, then trailing NULs are stripped. Whitespace that sat before those
            // NULs remains.
            var value = Encoding.UTF8.GetString(valueBytes, 0, valueBytes.Length).Trim();
            while (value.EndsWith("\0"))
            {
                value = value.Substring(0, value.Length - 1);
            }
            // Assigning through the setter means a received username over 512 UTF-8 bytes throws
            // instead of being returned.
            return new STUNUsernameAttribute()
            {
                Value = value
            };
        }

        internal override byte[] GetValueBytes()
        {
            return Encoding.UTF8.GetBytes(Value);
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("USERNAME {0}", Value);
        }
    }
}
