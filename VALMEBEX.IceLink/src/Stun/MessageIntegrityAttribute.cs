using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A STUN message-integrity attribute.
	/// </summary>
	public class MessageIntegrityAttribute : Attribute
	{
		/// <summary>
		/// Set only by the public constructor. Parsed instances have no key and are checked through
		/// IsValid instead.
		/// </summary>
		private byte[] KeyBuffer;
		private DataBuffer ValueBuffer;
		/// <summary>
		/// Also used as the value length: 20 bytes is the HMAC-SHA1 output size.
		/// </summary>
		private const int MessageHeaderSize = 20;

		/// <summary>
		/// The message buffer, used for checking and calculating value.
		/// </summary>
		/// <value>The message buffer, used for checking and calculating value.</value>
		public DataBuffer MessageBuffer { get; set; }

		/// <summary>
		/// Gets the type value.
		/// </summary>
		/// <value>The type value.</value>
		public override int TypeValue
		{
			get { return Attribute.MessageIntegrityType; }
		}

		private MessageIntegrityAttribute()
		{
		}

		/// <summary>
		/// Create new message-integrity attribute.
		/// </summary>
		/// <param name="keyBuffer">The key buffer.</param>
		public MessageIntegrityAttribute(byte[] keyBuffer)
		{
			KeyBuffer = keyBuffer;
		}

		/// <summary>
		/// Read the value from a buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <param name="length">The value length.</param>
		/// <param name="messageBuffer">The message buffer.</param>
		/// <returns>The value.</returns>
		public static MessageIntegrityAttribute ReadValueFrom(DataBuffer buffer, int offset, int length, DataBuffer messageBuffer)
		{
			// A parsed attribute keeps the received MAC and the preceding message bytes, so
			// IsValid can later recompute the MAC with a caller-supplied key.
			return new MessageIntegrityAttribute {ValueBuffer = buffer.Subset(offset, length), MessageBuffer = messageBuffer};
		}

		/// <summary>
		/// Checks if key matches value.
		/// </summary>
		/// <param name="keyBuffer">The key buffer.</param>
		/// <returns>A value indicating whether or not the key is valid.</returns>
		public bool IsValid(byte[] keyBuffer)
		{
			if (MessageBuffer == null)
			{
				throw new Exception("Message buffer must be set before writing message-integrity attribute.");
			}

			// The message length field sits at bytes 2–3 of the header.
			var lengthOffset = 2;
			var originalLength = MessageBuffer.Read16(lengthOffset);

			try
			{
				//We need to point to the length while MASKING the message-integrity value (ref RFC 5389 Sec 15.4)
				var maskedLength = MessageBuffer.Length - MessageHeaderSize + this.GetLength(); //change length to include message-integrity
				MessageBuffer.Write16(maskedLength, lengthOffset);

				// Returns false when no received value exists, rather than throwing.
				return ValueBuffer != null && ValueBuffer.SequenceEquals(MacContextBase.Compute(MacType.HmacSha1, DataBuffer.Wrap(keyBuffer), MessageBuffer));
			}
			finally
			{
				//restore the original length
				MessageBuffer.Write16(originalLength, lengthOffset);
			}
		}

		/// <summary>
		/// Gets the value length.
		/// </summary>
		/// <returns>A value indicating the length of the attribute value in bytes.</returns>
		protected override int GetValueLength()
		{
			return MessageIntegrityAttribute.MessageHeaderSize;
		}
		
		/// <summary>
		/// Write value to a buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		protected override void WriteValueTo(DataBuffer buffer, int offset)
		{
			// A key is needed only to write. Parsed instances cannot be written.
			if (KeyBuffer == null)
			{
				throw new Exception("Key buffer must be set before writing message-integrity attribute.");
			}
			if (MessageBuffer == null)
			{
				throw new Exception("Message buffer must be set before writing message-integrity attribute.");
			}

			var lengthOffset = 2;
			var originalLength = MessageBuffer.Read16(lengthOffset);

			try
			{
				//We need to point to the length while MASKING the message-integrity value (ref RFC 5389 Sec 15.4)
				var maskedLength = MessageBuffer.Length - MessageHeaderSize + this.GetLength(); //change length to include message-integrity
				MessageBuffer.Write16(maskedLength, lengthOffset);

				buffer.Write(MacContextBase.Compute(MacType.HmacSha1, DataBuffer.Wrap(KeyBuffer), MessageBuffer), offset);
			}
			finally
			{
				//restore the original length
				MessageBuffer.Write16(originalLength, lengthOffset);
			}
		}

		/// <summary>
		/// Gets the string representation of the value.
		/// </summary>
		/// <returns>The string representation.</returns>
		public override string ToString()
		{
			return "MESSAGE-INTEGRITY";
		}
	}
}
