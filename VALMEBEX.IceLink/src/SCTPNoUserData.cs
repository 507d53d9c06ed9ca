using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP No User Data class.
	/// </summary>
	internal class SCTPNoUserData : SCTPErrorCause
	{
		/// <summary>
		/// Create an instance of the SCTPNoUserData object.
		/// </summary>
		/// <param name="tsn">a <see cref="T:long"/></param>
		public SCTPNoUserData (long tsn)
		{
			// Cause code 9: the TSN of a DATA chunk that carried no user data.
			causeCode = 9;
			TSN = tsn;
		}

		/// <summary>
		/// Gets or sets the TSN.
		/// </summary>
		/// <value>The TSN.</value>
		public long TSN { get; set; }

		/// <summary>
		/// Returns bytes.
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
		public static byte[] GetBytes (SCTPNoUserData cause)
		{
			var bytes = new ByteCollection ();
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (cause.causeCode));
			// The length is always 8: 2-byte code, 2-byte length and a 4-byte TSN.
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (8));
			bytes.AddRange (BitAssistant.GetIntegerBytesFromLongNetwork (cause.TSN));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPNoUserData ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				// The size is fixed, so the length field is never read. The TSN is taken from
				// offset 4, and a buffer shorter than 8 bytes yields null and 0.
				offsetPlus = 8;
				Log.DebugFormat ("SCTP Error: no user data transmitted in DATA chunk.");
				return new SCTPNoUserData (BitAssistant.ToLongFromIntegerNetwork (bytes, 4));
			} catch (Exception) {
				offsetPlus = 0;
				return null;
			}
		}
	}
}
