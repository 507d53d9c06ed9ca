/*
 * Models one JPEG fragment as an 8-byte header followed by payload. The header holds a
 * type-specific byte, a 24-bit big-endian fragment offset, type, Q, and width and height in
 * 8-pixel units. Packetize splits encoded data into near-equal fragments whose offsets mark where
 * each one starts. GetBytes and Parse write and read the wire form, and Depacketize joins payloads
 * in array order.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class JpegPacket
	{
		public Byte TypeSpecific { get; set; }
		public Int32 FragmentOffset { get; set; }
		public Byte Type { get; set; }
		public Byte Q { get; set; }
		/// <summary>
		/// Stored in 8-pixel units: 640 pixels becomes 80 and reads back as 640; widths round down
		/// to a multiple of 8 and the byte cast keeps only the low 8 bits.
		/// </summary>
		public Byte WidthByte { get { return (Byte)(Width / 8); } set { Width = value * 8; } }
		public Byte HeightByte { get { return (Byte)(Height / 8); } set { Height = value * 8; } }
		public Int32 Width { get; set; }
		public Int32 Height { get; set; }
		public Byte[] Payload { get; private set; }

		public const Int32 MaxPacketSize = 1050;
		private static Byte DefaultType = 0x01;
		private static Byte DefaultTypeSpecific = 0x00;
		private static Byte DefaultQ = 0x32;

		public JpegPacket()
		{
		}

		public static JpegPacket Parse(Byte[] packetBytes)
		{
			Int32 offset = 0;

			var packet = new JpegPacket();
			packet.TypeSpecific = packetBytes[offset++];

			var fragmentOffsetBytes = new Byte[4];
			// The zero high byte widens the 3-byte offset into a 4-byte big-endian integer, giving
			// offsets from 0 to 16,777,215.
			fragmentOffsetBytes[0] = 0x00;
			fragmentOffsetBytes[1] = packetBytes[offset++];
			fragmentOffsetBytes[2] = packetBytes[offset++];
			fragmentOffsetBytes[3] = packetBytes[offset++];
			packet.FragmentOffset = BitAssistant.ToIntegerNetwork(fragmentOffsetBytes, 0);

			packet.Type = packetBytes[offset++];
			packet.Q = packetBytes[offset++];
			packet.WidthByte = packetBytes[offset++];
			packet.HeightByte = packetBytes[offset++];

			packet.Payload = BitAssistant.SubArray(packetBytes, offset);

			return packet;
		}

		public Byte[] GetBytes()
		{
			var bytes = new ByteCollection();
			bytes.Add(TypeSpecific);

			var fragmentOffsetBytes = BitAssistant.GetIntegerBytesNetwork(FragmentOffset);
			// Only the low three bytes are written, matching the 24-bit field Parse reads.
			bytes.Add(fragmentOffsetBytes[1]);
			bytes.Add(fragmentOffsetBytes[2]);
			bytes.Add(fragmentOffsetBytes[3]);

			bytes.Add(Type);
			bytes.Add(Q);
			bytes.Add(WidthByte);
			bytes.Add(HeightByte);

			bytes.AddRange(Payload);

			return bytes.ToArray();
		}

		public static JpegPacket[] Packetize(Byte[] encodedData)
		{
			Int32 offset = 0;

			var packets = new List<JpegPacket>();

			var payloadSize = MaxPacketSize - 1;
			var packetCount = (Int32)MathAssistant.Ceil((Double)encodedData.Length / (Double)payloadSize);
			// Sizes are spread evenly: 2101 bytes gives ceil(2101 / 1049) = 3 packets, average 700
			// and mod 1, so sizes 701, 700, 700.
			var average = encodedData.Length / packetCount;
			var mod = encodedData.Length - (packetCount * average);

			for (var i = 0; i < packetCount; i++)
			{
				var size = average;
				if (i < mod)
				{
					size += 1;
				}

				packets.Add(new JpegPacket()
				{
					Type = DefaultType,
					TypeSpecific = DefaultTypeSpecific,
					Q = DefaultQ,
					Width = 0,
					Height = 0,
					FragmentOffset = offset,
					Payload = BitAssistant.SubArray(encodedData, offset, size)
				});

				offset += size;
			}
			return packets.ToArray();
		}

		public static Byte[] Depacketize(JpegPacket[] packets)
		{
			// The output is sized from all payloads first and then filled in array order;
			// FragmentOffset plays no part in the join.
			var encodedDataLength = 0;
			foreach (var packet in packets)
			{
				encodedDataLength += packet.Payload.Length;
			}

			var dataOffset = 0;
			var encodedData = new Byte[encodedDataLength];
			foreach (var packet in packets)
			{
				BitAssistant.Copy(packet.Payload, 0, encodedData, dataOffset, packet.Payload.Length);
				dataOffset += packet.Payload.Length;
			}

			return encodedData;
		}
	}
}
