using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// <para>
	/// Represents a page in an Ogg stream.
	/// </para>
	/// </summary>
	public class OggPage
	{
		//notes:
		//http://www.ietf.org/rfc/rfc3533.txt
		//https://www.xiph.org/ogg/doc/framing.html

		private const byte MaxSegmentCount = 255;
		private const byte MaxSegmentLength = 255;
		private static int[] CrcLookup;

		static OggPage()
		{
			CrcLookup = new int[256];

			for (int index = 0; index < CrcLookup.Length; index++)
			{
				// Table-driven MSB-first CRC-32 with polynomial 0x04c11db7, no reflection, initial
				// value 0 and no final XOR, as Ogg pages require.
				int r = index << 24;

				for (int i = 0; i < 8; i++)
				{
					if ((r & 0x80000000) != 0)
					{
						r = unchecked((r << 1) ^ 0x04c11db7);
					}
					else
					{
						r = r << 1;
					}
				}
				CrcLookup[index] = (int)(r & 0xffffffff);
			}
		}

		/// <summary>
		/// Creates a new OggPage.
		/// </summary>
		public OggPage()
		{
			StreamSerialNumber = 1;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this OggPage is a continued packet.
		/// </summary>
		/// <value><c>true</c> if this OggPage is a continued packet; otherwise, <c>false</c>.</value>
		public bool ContinuedPacket { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this OggPage is the beginning of a stream.
		/// </summary>
		/// <value><c>true</c> if this OggPage is the beginning of a stream; otherwise, <c>false</c>.</value>
		public bool BeginningOfStream { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this OggPage is the end of a stream.
		/// </summary>
		/// <value><c>true</c> if this OggPage is the end of a stream; otherwise, <c>false</c>.</value>
		public bool EndOfStream { get; set; }

		/// <summary>
		/// Gets or sets the absolute granule position.
		/// </summary>
		/// <value>The absolute granule position.</value>
		public int AbsoluteGranulePosition { get; set; }

		/// <summary>
		/// Gets or sets the stream serial number.
		/// </summary>
		/// <value>The stream serial number.</value>
		public int StreamSerialNumber { get; set; }

		/// <summary>
		/// Gets or sets the sequence number.
		/// </summary>
		/// <value>The sequence number.</value>
		public int SequenceNumber { get; set; }

		/// <summary>
		/// Gets or sets the payload.
		/// </summary>
		/// <value>The payload.</value>
		public byte[] Payload { get; set; }

		/// <summary>
		/// Gets the Ogg page bytes.
		/// </summary>
		/// <returns>The bytes.</returns>
		public byte[] GetBytes()
		{
			//header type
			int headerType = 0x00;
			if (ContinuedPacket)
			{
				headerType |= 0x01;
			}
			if (BeginningOfStream)
			{
				headerType |= 0x02;
			}
			if (EndOfStream)
			{
				headerType |= 0x04;
			}

			//segment count/length
			int segmentCount = 0;
			// 27 is the fixed header size before the segment table.
			int totalLength = 27;
			if (Payload != null)
			{
				// Lacing needs Length/255 + 1 segments; a length that is an exact multiple of 255
				// ends with a 0-length segment. Example: 510 bytes gives ceil(511/255) = 3
				// segments of 255, 255 and 0.
				segmentCount = (int)MathAssistant.Ceil((Payload.Length + 1d) / MaxSegmentLength);
				if (segmentCount > MaxSegmentCount)
				{
					throw new Exception("Payload exceeds Ogg page limits, and Ogg page-splitting is not currently supported.");
				}
				totalLength += segmentCount;
				totalLength += Payload.Length;
			}

			//writing
			byte[] bytes = new byte[totalLength];

			int offset = 0;
			LittleEndianBuffer.WriteData(System.Text.Encoding.UTF8.GetBytes("OggS"), bytes, offset, out offset);
			LittleEndianBuffer.WriteData8(0x00, bytes, offset, out offset);
			LittleEndianBuffer.WriteData8(headerType, bytes, offset, out offset);
			LittleEndianBuffer.WriteData64(AbsoluteGranulePosition, bytes, offset, out offset);
			LittleEndianBuffer.WriteData32(StreamSerialNumber, bytes, offset, out offset);
			LittleEndianBuffer.WriteData32(SequenceNumber, bytes, offset, out offset);
			// The CRC field is skipped and left as zero while the checksum runs over the whole
			// page; the result is then written in place.
			int crcOffset = offset;
			offset += 4;
			LittleEndianBuffer.WriteData8(segmentCount, bytes, offset, out offset);
			if (Payload != null)
			{
				int remaining = Payload.Length;
				for (int index = 0; index < segmentCount; index++)
				{
					int length = MathAssistant.Min((int)MaxSegmentLength, remaining);
					LittleEndianBuffer.WriteData8(length, bytes, offset, out offset);
					remaining -= length;
				}
				LittleEndianBuffer.WriteData(Payload, 0, Payload.Length, bytes, offset, out offset);
			}
			LittleEndianBuffer.WriteData32(CalculateChecksum(bytes, 0, bytes.Length), bytes, crcOffset);

			return bytes;
		}

		private static int CalculateChecksum(byte[] data, int offset, int length)
		{
			int checksum = 0;
			int end = offset + length;
			while (offset < end)
			{
				checksum = (checksum << 8) ^ CrcLookup[((checksum >> 24) & 0xff) ^ (data[offset] & 0xff)];
				offset++;
			}
			return checksum;
		}
	}
}
