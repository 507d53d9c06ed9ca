namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Cookie Received While Shutting Down class.
	/// </summary>
	internal class SCTPCookieReceivedWhileShuttingDown : SCTPErrorCause
	{
		/// <summary>
		/// Create an instance of the SCTPCookieReceivedWhileShuttingDown object.
		/// </summary>
		public SCTPCookieReceivedWhileShuttingDown ()
		{
			// Cause code 10 has no body.
			causeCode = 10;
		}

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
		public static byte[] GetBytes (SCTPCookieReceivedWhileShuttingDown cause)
		{
			var bytes = new ByteCollection ();
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (cause.causeCode));
			// Only the 4-byte header is written, so the length is always 4.
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (4));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPCookieReceivedWhileShuttingDown ParseBytes (byte[] bytes, out int offsetPlus)
		{
			// No bytes are read, so this never fails and always reports 4 consumed, whatever the
			// buffer holds.
			Log.Debug ("SCTP Error: Cookie received while shutting down.");
			offsetPlus = 4;
			return new SCTPCookieReceivedWhileShuttingDown ();
		}
	}
}
