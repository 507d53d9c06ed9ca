using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP User Initiated Abort class.
	/// </summary>
	internal class SCTPUserInitiatedAbort : SCTPErrorCause
	{
		/// <summary>
		/// Create an instance of the SCTPUserInitiatedAbort object.
		/// </summary>
		/// <param name="abortReason">a <see cref="T:byte[]"/></param>
		public SCTPUserInitiatedAbort (byte[] abortReason)
		{
			// Cause code 12. The reason bytes are opaque and passed through as given.
			causeCode = 12;
			UpperLayerAbortReason = abortReason;
		}

		/// <summary>
		/// Create an instance of the SCTPUserInitiatedAbort object.
		/// </summary>
		public SCTPUserInitiatedAbort ()
		{
			causeCode = 12;
		}

		/// <summary>
		/// Gets or sets the upper layer abort reason.
		/// </summary>
		/// <value>The upper layer abort reason.</value>
		public byte[] UpperLayerAbortReason { get; set; }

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
		public static byte[] GetBytes (SCTPUserInitiatedAbort cause)
		{
			var bytes = new ByteCollection ();
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (cause.causeCode));
			// The reason is optional. With null, the cause is just the 4-byte header.
			if (cause.UpperLayerAbortReason != null)
				bytes.AddRange (cause.UpperLayerAbortReason);
			// Example: a 3-byte reason gives 2 + 3 + 2 = 7. No padding is added here.
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (bytes.Count + 2));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPUserInitiatedAbort ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				var length = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				byte[] reason = null;
				Log.Debug ("SCTP Error: user initiated abort");
				// Only a length above the 4-byte header means a reason is present. A length of 4
				// or less leaves the reason null.
				if (length > 4) {
					reason = new byte[length - 4];
					BitAssistant.Copy (bytes, 4, reason, 0, reason.Length);
				}
				// The declared length is reported as consumed, unpadded.
				offsetPlus = length;
				return new SCTPUserInitiatedAbort (reason);
			} catch (Exception) {
				Log.Warn ("Could not parse User initiated abort");
				offsetPlus = 0;
				return null;
			}
		}
	}
}
