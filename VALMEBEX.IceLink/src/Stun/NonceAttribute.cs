using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A STUN nonce attribute.
	/// </summary>
	public class NonceAttribute : Attribute
	{
		private string _Value;
		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		public string Value
		{
			get { return _Value; }
			set
			{
				// Limit counts characters, not UTF-8 bytes, so the encoded value can exceed 127
				// bytes. A null value throws on the Length access.
				if (value.Length > 127)
				{
					throw new Exception("value must have fewer than 128 characters.");
				}
				_Value = value;
			}
		}

		/// <summary>
		/// Gets the type value.
		/// </summary>
		/// <value>The type value.</value>
		public override int TypeValue
		{
			get { return Attribute.NonceType; }
		}

		private NonceAttribute()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NonceAttribute"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public NonceAttribute(string value)
		{
			Value = value;
		}

		/// <summary>
		/// Read the value from a buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <param name="length">The value length.</param>
		/// <returns>The value.</returns>
		public static NonceAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
		{
			// Strips surrounding whitespace and trailing NUL characters. A received value longer
			// than 127 characters makes the setter throw from here.
			var value = Utf8.Decode(buffer.Data, buffer.Index + offset, length).Trim();
			while (value.EndsWith("\0", StringComparison.Ordinal))
			{
				value = value.Substring(0, value.Length - 1);
			}
			return new NonceAttribute {Value = value};
		}

		/// <summary>
		/// Gets the value length.
		/// </summary>
		/// <returns>A value indicating the length of the attribute value in bytes.</returns>
		protected override int GetValueLength()
		{
			// Byte count, not character count, so non-ASCII nonces are longer on the wire than
			// Value.Length.
			return Utf8.GetByteCount(Value);
		}

		/// <summary>
		/// Write value to a buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		protected override void WriteValueTo(DataBuffer buffer, int offset)
		{
			buffer.WriteBytes(Utf8.Encode(Value), offset);
		}

		/// <summary>
		/// Gets the string representation of the value.
		/// </summary>
		/// <returns>The string representation.</returns>
		public override string ToString()
		{
			return String.Format("NONCE {0}", Value);
		}
	}
}
