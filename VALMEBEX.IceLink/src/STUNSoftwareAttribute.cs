using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN SOFTWARE attribute.
    /// </summary>
    public class STUNSoftwareAttribute : STUNAttribute
    {
        private STUNSoftwareAttribute() { }

        private string _Value = null;
        /// <summary>
        /// The value.
        /// </summary>
        public string Value
        {
            get { return _Value; }
            set
            {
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
        public static STUNSoftwareAttribute FromValueBytes(byte[] valueBytes)
        {
            return new STUNSoftwareAttribute()
            {
                Value = Encoding.UTF8.GetString(valueBytes, 0, valueBytes.Length).Trim()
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
            return string.Format("SOFTWARE {0}", Value);
        }
    }
}
