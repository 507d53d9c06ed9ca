using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Heartbeat Chunk class.
	/// </summary>
	internal class SCTPHeartbeatChunk : SCTPControlChunk
	{
		/// <summary>
		/// Create an instance of the SCTPHeartbeatChunk object.
		/// </summary>
		/// <param name="heartbeatInfo">a <see cref="T:SCTPTLVParameter"/></param>
		public SCTPHeartbeatChunk (SCTPTLVParameter heartbeatInfo)
		{
			chunkType = SCTPChunkType.Heartbeat;
			HeartbeatInfo = heartbeatInfo;
			// Heartbeat chunks must not be bundled with DATA or SACK chunks.
			this.CanBundleWithDataAndSACKChunks = false;
			this.Unrecognized = false;
		}
			
		/// <summary>
		/// Gets or sets the heartbeat info.
		/// </summary>
		/// <value>The heartbeat info.</value>
		public SCTPTLVParameter HeartbeatInfo { get; set; }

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
		/// <param name="chunk">The chunk.</param>
		/// <returns></returns>
		public static byte[] GetBytes (SCTPHeartbeatChunk chunk)
		{
			var bytes = new ByteCollection ();
			bytes.Add ((byte)chunk.Type);
			// The flags byte is always 0.
			bytes.Add ((byte)0);
			var heartbeatInfo = chunk.HeartbeatInfo;
			bytes.AddRange (heartbeatInfo.GetBytes ());
			// The length is inserted at offset 2 and counts itself. Example: type + flags 2 + an
			// 8-byte info parameter = 10, + 2 = 12.
			var chunkLength = 2 + bytes.Count;
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (chunkLength));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPHeartbeatChunk ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				int chunkLength = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				var offset = 4;
				// A length below the 4-byte header is rejected. offsetPlus is still set to 4 so
				// the caller can step past the header.
				if (chunkLength < 4) {
					offsetPlus = offset;
					Log.Debug ("SCTP received improperly formatted Heartbeat chunk");
					return null;
				}
				// Anything other than a heartbeat-info parameter fails the cast. It is caught and
				// gives null and 0.
				var heartbeatInfo = (SCTPHeartbeatInfoChunkParameter)SCTPTLVParameter.ParseBytes (bytes, offset, out offsetPlus);
				// Consumed = the parameter's size plus the 4-byte chunk header.
				offsetPlus = offsetPlus + offset;
				return new SCTPHeartbeatChunk (heartbeatInfo);
			} catch (Exception) {
				offsetPlus = 0;
				Log.Warn ("Could not process SCTP Heartbeat chunk");
				return null;
			}
		}
	}
}
