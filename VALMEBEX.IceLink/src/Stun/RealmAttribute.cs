using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A STUN realm attribute.
	/// </summary>
	public class RealmAttribute : Attribute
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
				// Same 127-character limit as the other text attributes. It is counted in
				// characters, and a null value throws.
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
			get { return Attribute.RealmType; }
		}

		private RealmAttribute()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RealmAttribute"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public RealmAttribute(string value)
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
		public static RealmAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
		{
			// Trims whitespace and trailing NULs. An over-long received realm throws in the setter
			// rather than returning null.
			var value = Utf8.Decode(buffer.Data, buffer.Index + offset, length).Trim();
			while (value.EndsWith("\0", StringComparison.Ordinal))
			{
				value = value.Substring(0, value.Length - 1);
			}
			return new RealmAttribute { Value = value };
		}

		/// <summary>
		/// Gets the value length.
		/// </summary>
		/// <returns>A value indicating the length of the attribute value in bytes.</returns>
		protected override int GetValueLength()
		{
			// UTF-8 byte length, which can differ from the character count checked in the setter.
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
			return String.Format("REALM {0}", Value);
		}
	}
}
