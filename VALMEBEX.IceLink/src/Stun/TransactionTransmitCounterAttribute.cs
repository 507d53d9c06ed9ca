using System;

namespace VALMEBEX.IceLink.Stun
{
	/// <summary>
	/// A transaction-transmit-counter attribute.
	/// </summary>
	public class TransactionTransmitCounterAttribute : Attribute
	{
		/// <summary>
		/// Gets the type value.
		/// </summary>
		/// <value>The type value.</value>
		public override int TypeValue
		{
			get { return Attribute.TransactionTransmitCounterType; }
		}

		/// <summary>
		/// Gets or sets the number of requests.
		/// </summary>
		/// <value>The number of requests.</value>
		public int NumRequests { get; set; }

		/// <summary>
		/// Gets or sets the number of responses.
		/// </summary>
		/// <value>The number of responses.</value>
		public int NumResponses { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="TransactionTransmitCounterAttribute"/> class.
		/// </summary>
		/// <param name="numRequests">The number of requests.</param>
		/// <param name="numResponses">The number of responses.</param>
		public TransactionTransmitCounterAttribute(int numRequests, int numResponses)
		{
			NumRequests = numRequests;
			NumResponses = numResponses;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TransactionTransmitCounterAttribute"/> class.
		/// </summary>
		/// <param name="numRequests">The number of requests.</param>
		public TransactionTransmitCounterAttribute(int numRequests) : this(numRequests, 0) { }

		/// <summary>
		/// Read the value from a buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		/// <returns>The value.</returns>
		public static TransactionTransmitCounterAttribute ReadValueFrom(DataBuffer buffer, int offset)
		{
			// Bytes 0–1 of the value are ignored, and each count is one unsigned byte, so it is in
			// the range 0–255.
			var numRequests = buffer.Read8(offset + 2);
			var numResponses = buffer.Read8(offset + 3);
			return new TransactionTransmitCounterAttribute(numRequests, numResponses);
		}

		/// <summary>
		/// Gets the value length.
		/// </summary>
		/// <returns>A value indicating the length of the attribute value in bytes.</returns>
		protected override int GetValueLength()
		{
			// The value is 2 reserved bytes plus one byte each for requests and responses.
			return 4;
		}

		/// <summary>
		/// Write value to a buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="offset">The buffer offset.</param>
		protected override void WriteValueTo(DataBuffer buffer, int offset)
		{
			// Reserved bytes are written as zero. Counts above 255 are truncated by the byte cast,
			// for example 300 is written as 44.
			buffer.Write16(0, offset);
			buffer.Write8((byte)NumRequests, offset + 2);
			buffer.Write8((byte)NumResponses, offset + 3);
		}

		/// <summary>
		/// Gets the string representation of the value.
		/// </summary>
		/// <returns>The string representation.</returns>
		public override string ToString()
		{
			// A response count below 1 is left out of the text.
			if (NumResponses < 1)
			{
				return String.Format("TRANSACTION-TRANSMIT-COUNTER Requests: {0}", NumRequests.ToString());
			}
			return String.Format("TRANSACTION-TRANSMIT-COUNTER Requests: {0}, Responses: {1}", NumRequests.ToString(), NumResponses.ToString());
		}
	}
}
