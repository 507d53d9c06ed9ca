using System;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// SCTP Heartbeat Acknowledgement Chunk class.
	/// </summary>
	internal class SCTPHeartbeatAckChunk : SCTPControlChunk
	{
		/// <summary>
		/// Create an instance of the SCTPHeartbeatAckChunk object.
		/// </summary>
		/// <param name="heartbeatInfo">a <see cref="T:SCTPTLVParameter"/></param>
		public SCTPHeartbeatAckChunk (SCTPTLVParameter heartbeatInfo)
		{
			chunkType = SCTPChunkType.HeartbeatAck;
			HeartbeatInfo = heartbeatInfo;
			// Like the heartbeat, the ack must not be bundled with DATA or SACK chunks.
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
		public static byte[] GetBytes (SCTPHeartbeatAckChunk chunk)
		{
			var bytes = new ByteCollection ();
			bytes.Add ((byte)chunk.Type);
			bytes.Add ((byte)0);
			var heartbeatInfo = chunk.HeartbeatInfo;
			// With no info, the result is null rather than a chunk, so callers must check it
			// before sending.
			if (heartbeatInfo == null) {
				return null;
			}
			bytes.AddRange (heartbeatInfo.GetBytes ());
			var chunkLength = 2 + bytes.Count;
			// The self-counting length is type + flags 2 + the info parameter + 2.
			bytes.InsertRange (2, BitAssistant.GetShortBytesFromIntegerNetwork (chunkLength));
			return bytes.ToArray ();
		}

		/// <summary>
		/// Parses the bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offsetPlus">The offset plus.</param>
		/// <returns></returns>
		public static SCTPHeartbeatAckChunk ParseBytes (byte[] bytes, out int offsetPlus)
		{
			try {
				int chunkLength = BitAssistant.ToIntegerFromShortNetwork (bytes, 2);
				var offset = 4;
				// A length below the 4-byte header is rejected with offsetPlus 4 so the header can
				// be skipped.
				if (chunkLength < 4) {
					offsetPlus = offset;
					Log.Debug ("SCTP received improperly formatted Heartbeat Ack chunk");
					return null;
				}
				// The info must parse as a heartbeat-info parameter. Any other type makes the cast
				// throw, which yields null and 0.
				var heartbeatInfo = (SCTPHeartbeatInfoChunkParameter)SCTPTLVParameter.ParseBytes (bytes, offset, out offsetPlus);
				// Consumed = the parameter's size plus the 4-byte header.
				offsetPlus = offsetPlus + offset;
				return new SCTPHeartbeatAckChunk (heartbeatInfo);
			} catch (Exception) {
				offsetPlus = 0;
				Log.Warn ("Could not process SCTP Heartbeat Ack chunk");
				return null;
			}
		}
	}
}
