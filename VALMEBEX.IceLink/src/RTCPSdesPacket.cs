using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Source description (SDES) packet.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.5">RFC 3550 Section 6.5</a> for more information.
	/// </remarks>
	public class RTCPSdesPacket : RTCPPacket
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPSdesPacket()
		{
		}

		/// <summary>
		/// Get or set the chunks.
		/// </summary>
		public RTCPSourceDescriptionChunk[] SourceDescriptionChunks { get; set; }

		/// <summary>
		/// Deserialize.
		/// </summary>
		protected internal override void Deserialize()
		{
			// The first header byte is the source count.
			List<RTCPSourceDescriptionChunk> chunks = new List<RTCPSourceDescriptionChunk>();
			int offset = 0;
			for (int i = 0; i < base.FirstByte; i++)
			{
				RTCPSourceDescriptionChunk chunk = RTCPSourceDescriptionChunk.ParseBytes(base.Payload, offset, out offset);
				if (chunk == null)
				{
					break;
				}
				chunks.Add(chunk);
			}
			SourceDescriptionChunks = chunks.ToArray();
		}

		/// <summary>
		/// Serialize.
		/// </summary>
		protected internal override void Serialize()
		{
			ByteCollection bytes = new ByteCollection();
			byte count = 0;
			if (SourceDescriptionChunks != null)
			{
				foreach (RTCPSourceDescriptionChunk chunk in SourceDescriptionChunks)
				{
					bytes.AddRange(chunk.GetBytes());
					count++;
				}
			}
			base.FirstByte = count;
			base.Payload = bytes.ToArray();
		}
	}
}
