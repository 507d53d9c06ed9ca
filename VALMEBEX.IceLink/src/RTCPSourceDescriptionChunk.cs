using System.Collections.Generic;

namespace VALMEBEX.IceLink
{
	/// <summary>
	/// One chunk of a source description packet: a source and its items.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.5">RFC 3550 Section 6.5</a> for more information.
	/// </remarks>
	public class RTCPSourceDescriptionChunk
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPSourceDescriptionChunk()
		{
		}

		/// <summary>
		/// Get or set the synchronization source or contributing source.
		/// </summary>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Get or set the items.
		/// </summary>
		public RTCPSourceDescriptionItem[] SourceDescriptionItems { get; set; }

		/// <summary>
		/// Gets the bytes of the chunk: the source, the items and a null item, padded to a
		/// multiple of four bytes.
		/// </summary>
		/// <returns>The bytes.</returns>
		public byte[] GetBytes()
		{
			ByteCollection bytes = new ByteCollection();
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(SynchronizationSource));
			if (SourceDescriptionItems != null)
			{
				foreach (RTCPSourceDescriptionItem item in SourceDescriptionItems)
				{
					bytes.AddRange(RTCPSourceDescriptionItem.GetBytes(item));
				}
			}
			// The item list ends with at least one null byte, then zeros up to the next word.
			bytes.Add(0);
			while ((bytes.Count % 4) != 0)
			{
				bytes.Add(0);
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Parses a chunk.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offset">The offset of the chunk.</param>
		/// <param name="offsetPlus">The offset after the chunk and its padding.</param>
		/// <returns>The chunk, or null if the bytes end before the source.</returns>
		public static RTCPSourceDescriptionChunk ParseBytes(byte[] bytes, int offset, out int offsetPlus)
		{
			if (offset + 4 > bytes.Length)
			{
				offsetPlus = bytes.Length;
				return null;
			}
			RTCPSourceDescriptionChunk chunk = new RTCPSourceDescriptionChunk();
			chunk.SynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(bytes, offset);
			offset += 4;
			List<RTCPSourceDescriptionItem> items = new List<RTCPSourceDescriptionItem>();
			while (offset < bytes.Length && bytes[offset] != 0)
			{
				RTCPSourceDescriptionItem item = RTCPSourceDescriptionItem.ParseBytes(bytes, offset, out offset);
				if (item == null)
				{
					offset = bytes.Length;
					break;
				}
				items.Add(item);
			}
			chunk.SourceDescriptionItems = items.ToArray();
			// Skip the null item and the padding to the next word.
			offset++;
			while ((offset % 4) != 0)
			{
				offset++;
			}
			offsetPlus = offset;
			return chunk;
		}
	}
}
