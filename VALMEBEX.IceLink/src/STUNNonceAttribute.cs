using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN nonce attribute.
    /// </summary>
    public class STUNNonceAttribute : STUNAttribute
    {
        private STUNNonceAttribute() { }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value">The value.</param>
        public STUNNonceAttribute(string value)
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
                // Values of 128 characters or more are rejected, so 127 is the longest nonce this
                // attribute can hold. A null value throws here before any length check.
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
        public static STUNNonceAttribute FromValueBytes(byte[] valueBytes)
        {
            // Trim runs first, then the loop strips trailing NUL characters. Any whitespace that
            // sat before those NULs therefore survives.
            var value = Encoding.UTF8.GetString(valueBytes, 0, valueBytes.Length).Trim();
            while (value.EndsWith("\0"))
            {
                value = value.Substring(0, value.Length - 1);
            }
            // The private constructor plus the setter means a decoded nonce longer than 127
            // characters throws instead of being returned.
            return new STUNNonceAttribute()
            {
                Value = value
            };
        }

        internal override byte[] GetValueBytes()
        {
            // The output is raw UTF-8 with no NUL padding. Any alignment padding must be added by
            // the caller.
            return Encoding.UTF8.GetBytes(Value);
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("NONCE {0}", Value);
        }
    }
}
