using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Unrecognized Parameters class.
	/// </summary>
	internal class SCTPUnrecognizedParameters : SCTPErrorCause
	{
		/// <summary>
		/// Create an instance of the SCTPUnrecognizedParameters object.
		/// </summary>
		/// <param name="parameters">a <see cref="T:SCTPTLVParameter[]"/></param>
		public SCTPUnrecognizedParameters (SCTPTLVParameter[] parameters)
		{
			// Cause code 8 marks this as an unrecognized-parameters error cause.
			causeCode = 8;
			Parameters = parameters;
		}

		/// <summary>
		/// Gets or sets the parameters.
		/// </summary>
		/// <value>The parameters.</value>
		public SCTPTLVParameter[] Parameters { get; set; }

		/// <summary>
		/// Gets the bytes for this object.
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
		public static byte[] GetBytes (SCTPUnrecognizedParameters cause)
		{
			var bytes = new ByteCollection ();
			bytes.AddRange (BitAssistant.GetShortBytesFromIntegerNetwork (cause.causeCode));
			for (int i = 0; i < cause.Parameters.Length; i++)
				bytes.AddRange (cause.Parameters [i].GetBytes ());
			// The length goes in after the body is built, so it must count itself. bytes.Count
			// covers the 2-byte code and the parameters, plus 2 for the length field. Example:
			// code 2 + one 8-byte parameter = 10, + 2 = 12.
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (bytes.Count + 2));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPUnrecognizedParameters ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				// The length field at bytes 2-3 spans the whole cause, 4-byte header included.
				// Parameters are read from offset 4 until that length is reached.
				int chunkLength = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				var offset = 4;
				var tlvParameters = new List<SCTPTLVParameter> ();
				while (offset < chunkLength) {
					var param = SCTPTLVParameter.ParseBytes (bytes, offset, out offsetPlus);
					Log.DebugFormat ("SCTP Error: unrecognized parameter {0}", param.Type.ToString ());
					offset = offset + offsetPlus;
					tlvParameters.Add (param);
				}
				// On success offsetPlus is the total consumed, header included. On any exception
				// the caller gets null and 0.
				offsetPlus = offset;
				return new SCTPUnrecognizedParameters (tlvParameters.ToArray ());
			} catch (Exception) {
				offsetPlus = 0;
				return null;
			}
		}
	}
}
