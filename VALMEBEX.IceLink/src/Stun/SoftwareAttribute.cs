using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A STUN software attribute.
	/// </summary>
	public class SoftwareAttribute : Attribute
	{
		private string _Value;
		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The SOFTWARE description, a textual description of the software being used by the agent sending the message.</value>
		public string Value
		{
			get { return _Value; }
			set
			{
				// The limit applies to characters. Multi-byte characters can push the encoded
				// length past 127 bytes.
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
			get { return Attribute.SoftwareType; }
		}

		private SoftwareAttribute()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SoftwareAttribute"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public SoftwareAttribute(string value)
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
		public static SoftwareAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
		{
			// Whitespace and trailing NULs are dropped, so a padded value reads back shorter than
			// it was sent. Over 127 characters throws.
			var value = Utf8.Decode(buffer.Data, buffer.Index + offset, length).Trim();
			while (value.EndsWith("\0", StringComparison.Ordinal))
			{
				value = value.Substring(0, value.Length - 1);
			}
			return new SoftwareAttribute { Value = value };
		}

		/// <summary>
		/// Gets the value length.
		/// </summary>
		/// <returns>A value indicating the length of the attribute value in bytes.</returns>
		protected override int GetValueLength()
		{
			// Length in UTF-8 bytes, matching what WriteValueTo emits.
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
			return String.Format("SOFTWARE {0}", Value);
		}
	}
}
