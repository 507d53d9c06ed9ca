using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Restart Of An Association With New Addresses class.
	/// </summary>
	internal class SCTPRestartOfAnAssociationWithNewAddresses : SCTPErrorCause
	{
		/// <summary>
		/// Create an instance of the SCTPRestartOfAnAssociationWithNewAddresses object.
		/// </summary>
		/// <param name="addresses">a <see cref="T:SCTPTLVParameter[]"/></param>
		public SCTPRestartOfAnAssociationWithNewAddresses (SCTPTLVParameter[] addresses)
		{
			// Cause code 11 carries the new addresses as TLV parameters.
			causeCode = 11;
			Addresses = addresses;
		}

		/// <summary>
		/// Gets or sets the addresses.
		/// </summary>
		/// <value>The addresses.</value>
		public SCTPTLVParameter[] Addresses { get; set; }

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
		public static byte[] GetBytes (SCTPRestartOfAnAssociationWithNewAddresses cause)
		{
			var bytes = new ByteCollection ();
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (cause.causeCode));
			for (int i = 0; i < cause.Addresses.Length; i++)
				bytes.AddRange (cause.Addresses [i].GetBytes ());
			// The self-counting length is inserted last: code 2 + address parameters + 2 for the
			// field itself. Example: one 8-byte address gives 12.
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (bytes.Count + 2));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPRestartOfAnAssociationWithNewAddresses ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				// The declared length includes the 4-byte header. Parameters are read from offset
				// 4 until offset reaches it.
				int chunkLength = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				var offset = 4;
				var chunkParameters = new List<SCTPTLVParameter> ();
				while (offset < chunkLength) {
					var param = SCTPTLVParameter.ParseBytes (bytes, offset, out offsetPlus);
					offset = offset + offsetPlus;
					chunkParameters.Add (param);
				}
				// offsetPlus is reused inside the loop for each parameter size, so it is set to
				// the total only at the end.
				offsetPlus = offset;
				Log.Debug ("SCTP Error: association restart with a new address.");
				return new SCTPRestartOfAnAssociationWithNewAddresses (chunkParameters.ToArray ());
			} catch (Exception) {
				Log.Warn ("Could not parse SCTPRestartOfAnAssociationWithNewAddresses");
				offsetPlus = 0;
				return null;
			}
		}
	}
}
