using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A STUN ERROR-CODE attribute.
    /// </summary>
    public class STUNErrorCodeAttribute : STUNAttribute
    {
        private STUNErrorCodeAttribute() { }

        private int _Code;
        /// <summary>
        /// The error code.
        /// </summary>
        public int Code
        {
            get { return _Code; }
            set
            {
                if (value < 300 || value > 699)
                {
                    throw new Exception("code must be in the range of 300 to 699.");
                }
                _Code = value;
            }
        }

        /// <summary>
        /// The reason phrase.
        /// </summary>
        public string Reason { get; set; }

        #region Serialization

        /// <summary>
        /// Gets an attribute from value bytes.
        /// </summary>
        /// <param name="valueBytes">The value bytes.</param>
        /// <returns>The STUN attribute.</returns>
        public static STUNErrorCodeAttribute FromValueBytes(byte[] valueBytes)
        {
            // Two reserved bytes, the class (hundreds), the number (0 to 99), then the UTF-8 reason.
            return new STUNErrorCodeAttribute()
            {
                Code = (valueBytes[2] & 0x07) * 100 + valueBytes[3],
                Reason = Encoding.UTF8.GetString(valueBytes, 4, valueBytes.Length - 4).Trim()
            };
        }

        internal override byte[] GetValueBytes()
        {
            var bc = new ByteCollection();
            bc.Add(0);
            bc.Add(0);
            bc.Add((byte)(Code / 100));
            bc.Add((byte)(Code % 100));
            bc.AddRange(Encoding.UTF8.GetBytes(Reason));
            return bc.ToArray();
        }

        #endregion

        /// <summary>
        /// A string representation of the object.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return string.Format("ERROR-CODE {0} {1}", Code.ToString(), Reason);
        }
    }
}
