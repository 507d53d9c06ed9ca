using System;
using System.Linq;

namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents a STUN error code attribute.
    /// </summary>
    public class ErrorCodeAttribute : Attribute
    {
        private int _Code;

        /// <summary>
        /// Gets or sets the response code.
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The response code, in the range of 300 to 699.</para>
        /// </remarks>
        public int Code
        {
            get { return _Code; }
            set
            {
                // The STUN ERROR-CODE range is 300 to 699. The setter enforces it, so decoding a
                // response with a code outside that range throws and does not give back an
                // attribute.
                if (value < 300 || value > 699)
                {
                    throw new Exception("code must be in the range of 300 to 699.");
                }
                _Code = value;
            }
        }

        private string _Reason;

        /// <summary>
        /// Gets or sets the human-readable code reason.
        /// </summary>
        /// 
        /// <remarks>
        /// <para>The human-readable code reason.</para>
        /// </remarks>
        public string Reason
        {
            get { return _Reason; }
            set
            {
                // A null reason throws NullReferenceException here; the public constructor turns
                // null into "" first for this reason.
                if (value.Length > 127)
                {
                    throw new Exception("reason must have fewer than 128 characters.");
                }
                _Reason = value;
            }
        }

        #region Implement VALMEBEX.IceLink.Attribute

        /// <summary>
        /// The type of this attribute.
        /// </summary>
        public override int TypeValue
        {
            get { return ErrorCodeType; }
        }

        #endregion

        #region (de)serialization drivers

        private ErrorCodeAttribute()
        {
        }

        /// <summary>
        /// Creates a new instance of the ErrorCodeAttribute class.
        /// </summary>
        /// 
        /// <param name="code">the response code</param>
        public ErrorCodeAttribute(int code)
            : this(code, null)
        {
        }

        /// <summary>
        /// Creates a new instance of the ErrorCodeAttribute class.
        /// </summary>
        /// 
        /// <param name="code">the response code (range is 300-699)</param>
        /// <param name="reason">the human-readable description of the error</param>
        public ErrorCodeAttribute(int code, string reason)
        {
            Code = code;
            // Code is set before Reason, so an out-of-range code throws before the reason is
            // checked.
            Reason = reason ?? "";
        }

        /// <summary>
        /// Reads the value of the error code attribute from a buffer at the
        ///             specified offset and creates a new instance of the ErrorCodeAttribute
        ///             class with that value.
        /// </summary>
        /// 
        /// <param name="buffer">the buffer to read from</param>
        /// <param name="offset">the offset at which to begin reading</param>
        /// <param name="length">the length of the value in the buffer</param>
        /// 
        /// <returns>An ErrorCodeAttribute instance.</returns>
        public static ErrorCodeAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
        {
            // The value layout is 2 bytes that are not used, a class byte for the hundreds, a
            // number byte for 0 to 99, and then the UTF-8 reason. For example, class 4 and number
            // 38 give code 438.
            offset += 2; // skip 2 bytes (MSB 2 bytes is 'unused')
            int hundredsDigit = buffer.Read8(offset, out offset);
            int remainingDigits = buffer.Read8(offset, out offset);
            // The reason is everything after the 4 header bytes. Trim removes padding spaces, and
            // the Reason length check then applies to the decoded text.
            string reason = buffer.ReadUtf8String(offset, length - 4).Trim();

            return new ErrorCodeAttribute()
            {
                Code = (hundredsDigit * 100) + remainingDigits,
                Reason = reason
            };
        }

        /// <summary>
        /// Gets the length of the value in bytes.
        /// </summary>
        /// 
        /// <returns>The length of the value in bytes.</returns>
        protected override int GetValueLength()
        {
            // This length must match what WriteValueTo writes: 4 header bytes plus the UTF-8 byte
            // count, not the character count, of the reason.
            return 4 + Utf8.GetByteCount(Reason);
        }

        /// <summary>
        /// Write this attribute's value into a buffer at the specified offset.
        /// </summary>
        /// 
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        protected override void WriteValueTo(DataBuffer buffer, int offset)
        {
            buffer.Write16(0, offset, out offset);
            // This splits the code into class and number. For example, 438 is written as the bytes
            // 4 and 38, which is the reverse of the sum in ReadValueFrom.
            buffer.Write8(this.Code / 100, offset, out offset);
            buffer.Write8(this.Code % 100, offset, out offset);
            buffer.WriteBytes(Utf8.Encode(Reason), offset);
        }

        #endregion

        /// <summary>
        /// Returns a human-readable string representation of this instance.
        /// </summary>
        /// 
        /// <returns>A string that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format("ERROR-CODE {0} {1}", Code.ToString(), Reason);
        }
    }
}
