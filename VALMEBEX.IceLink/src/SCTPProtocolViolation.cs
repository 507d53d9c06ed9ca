using System;
using System.Text;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Protocol Violation class.
	/// </summary>
	internal class SCTPProtocolViolation : SCTPErrorCause
	{
		/// <summary>
		/// Create an instance of the SCTPProtocolViolation object.
		/// </summary>
		/// <param name="additionalInfo">a <see cref="T:byte[]"/></param>
		public SCTPProtocolViolation (byte[] additionalInfo)
		{
			// Cause code 13. The extra info is kept as raw bytes.
			causeCode = 13;
			AdditionalInfo = additionalInfo;
		}

		/// <summary>
		/// Create an instance of the SCTPProtocolViolation object.
		/// </summary>
		public SCTPProtocolViolation ()
		{
			causeCode = 13;
		}

		/// <summary>
		/// Gets or sets the additional info.
		/// </summary>
		/// <value>The additional info.</value>
		public byte[] AdditionalInfo { get; set; }

		/// <summary>
		/// Returns the bytes.
		/// </summary>
		/// <returns></returns>
		public override byte[] GetBytes ()
		{
			return GetBytes (this);
		}

		/// <summary>
		/// Gets the bytes.
		/// </summary>
		/// <param name="cause">The cause.</param>
		/// <returns></returns>
		public static byte[] GetBytes (SCTPProtocolViolation cause)
		{
			var bytes = new ByteCollection ();
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (cause.causeCode));
			if (cause.AdditionalInfo != null)
				bytes.AddRange (cause.AdditionalInfo);
			// The length counts code, info and its own 2 bytes. Example: 5 info bytes give 9.
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (bytes.Count + 2));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPProtocolViolation ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				var length = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				byte[] additionalInfo = null;
				var violationString = string.Empty;
				// Bytes past the 4-byte header are the additional info. A length of 4 or less
				// leaves it null and the log text empty.
				if (length > 4) {
					additionalInfo = new byte[length - 4];
					BitAssistant.Copy (bytes, 4, additionalInfo, 0, additionalInfo.Length);
					// Decoding is only for the log message. Failure leaves the text empty but
					// still keeps the raw bytes.
					try {
						violationString = UTF8Encoding.UTF8.GetString (additionalInfo, 0, additionalInfo.Length);
					} catch (Exception) {
					}
				}
				Log.DebugFormat ("SCTP Error: SCTP protocol violation. {0}", violationString);
				// The declared, unpadded length is reported as consumed.
				offsetPlus = length;
				return new SCTPProtocolViolation (additionalInfo);
			} catch (Exception) {
				Log.Warn ("Could not parse SCTPProtocolViolation");
				offsetPlus = 0;
				return null;
			}
		}
	}
}
