/*
 * Reads and writes the VP8 RTP payload descriptor and splits or joins encoded VP8 data. A first
 * byte holds flags and a 4-bit partition id. When its 0x80 bit is set, a flag byte follows. It
 * announces, in order, a one- or two-byte picture id, a TL0 index byte and a shared
 * temporal-layer/key-index byte. The rest is payload.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class Vp8Packet
	{
		public Boolean ExtendedControlBitsPresent { get; private set; }
		public Boolean NonReferenceFrame { get; private set; }
		public Boolean StartOfPartition { get; private set; }
		public Byte PartitionId { get; private set; }

		public Boolean PictureIDPresent { get; private set; }
		public Boolean TemporalLevelZeroIndexPresent { get; private set; }
		public Boolean TemporalLayerIndexPresent { get; private set; }
		public Boolean KeyIndexPresent { get; private set; }

		public Int16 PictureID { get; private set; }
		public Byte TemporalLevelZeroIndex { get; private set; }
		public Byte TemporalLayerIndex { get; private set; }
		public Boolean LayerSync { get; private set; }
		public Byte KeyIndex { get; private set; }

		public Byte[] Payload { get; private set; }

		public const Int32 MaxPacketSize = 1050;

		public Vp8Packet()
		{
		}

		public static Vp8Packet ParseBytes(Byte[] packetBytes)
		{
			Int32 offset = 0;

			var packet = new Vp8Packet();

			var firstByte = packetBytes[offset];
			// First-byte bits: 0x80 extended control, 0x20 non-reference, 0x10 start of partition,
			// low four bits partition id; 0x40 is not read.
			packet.ExtendedControlBitsPresent = (firstByte & 0x80) == 0x80;
			packet.NonReferenceFrame = (firstByte & 0x20) == 0x20;
			packet.StartOfPartition = (firstByte & 0x10) == 0x10;
			packet.PartitionId = (Byte)(firstByte & 0xf);
			offset++;

			if (packet.ExtendedControlBitsPresent)
			{
				var octet = packetBytes[offset];
				// Flag byte: 0x80 picture id, 0x40 TL0 index, 0x20 temporal layer, 0x10 key index;
				// the low four bits are not read.
				packet.PictureIDPresent = (octet & 0x80) == 0x80;
				packet.TemporalLevelZeroIndexPresent = (octet & 0x40) == 0x40;
				packet.TemporalLayerIndexPresent = (octet & 0x20) == 0x20;
				packet.KeyIndexPresent = (octet & 0x10) == 0x10;
				offset++;

				if (packet.PictureIDPresent)
				{
					// A set top bit means a 15-bit id over two bytes: 0x81 0x23 masks to 0x01
					// 0x23, id 291; otherwise a single byte holds a 7-bit id.
					var pictureIDMBit = (packetBytes[offset] & 0x80) == 0x80;
					if (pictureIDMBit)
					{
						var pictureIDBytes = BitAssistant.SubArray(packetBytes, offset, 2);
						pictureIDBytes[0] = (Byte)(pictureIDBytes[0] & 0x7f);
						packet.PictureID = BitAssistant.ToShortNetwork(pictureIDBytes, 0);
						offset += 2;
					}
					else
					{
						packet.PictureID = BitAssistant.ToShortNetwork(new Byte[] { 0x0, packetBytes[offset] }, 0);
						offset++;
					}
				}

				if (packet.TemporalLevelZeroIndexPresent)
				{
					packet.TemporalLevelZeroIndex = packetBytes[offset];
					offset++;
				}

				// Temporal layer (top two bits), layer sync (0x20) and key index (low five bits)
				// share one byte, present when either flag is set.
				if (packet.TemporalLayerIndexPresent || packet.KeyIndexPresent)
				{
					packet.TemporalLayerIndex = (Byte)((packetBytes[offset] >> 6) & 0x3);
					packet.LayerSync = (packetBytes[offset] & 0x20) == 0x20;
					packet.KeyIndex = (Byte)(packetBytes[offset] & 0x1f);
					offset++;
				}
			}

			packet.Payload = BitAssistant.SubArray(packetBytes, offset);

			return packet;
		}

		public Byte[] GetBytes()
		{
			return GetBytes(this);
		}
		public static Byte[] GetBytes(Vp8Packet packet)
		{
			var bytes = new ByteCollection();

			bytes.Add(
				(Byte)(
				(packet.ExtendedControlBitsPresent ? 0x80 : 0x00)
				| (packet.NonReferenceFrame ? 0x20 : 0x00)
				| (packet.StartOfPartition ? 0x10 : 0x00)
				| (packet.PartitionId & 0xf)
				));

			if (packet.ExtendedControlBitsPresent)
			{
				bytes.Add(
					(Byte)(
					(packet.PictureIDPresent ? 0x80 : 0x00)
					| (packet.TemporalLevelZeroIndexPresent ? 0x40 : 0x00)
					| (packet.TemporalLayerIndexPresent ? 0x20 : 0x00)
					| (packet.KeyIndexPresent ? 0x10 : 0x00)
					));

				if (packet.PictureIDPresent)
				{
					var pictureIDBytes = BitAssistant.GetShortBytesNetwork(packet.PictureID);
					// The picture id is always written in the two-byte form with the top bit set,
					// so an id parsed from the single byte 0x05 comes back as 0x80 0x05; only the
					// low 15 bits survive.
					bytes.Add((Byte)(0x80 | (pictureIDBytes[0] & 0x7f)));
					bytes.Add(pictureIDBytes[1]);
				}

				if (packet.TemporalLevelZeroIndexPresent)
				{
					bytes.Add(packet.TemporalLevelZeroIndex);
				}

				if (packet.TemporalLayerIndexPresent || packet.KeyIndexPresent)
				{
					bytes.Add((Byte)(
						((packet.TemporalLayerIndex << 6) & 0xc0)
						| (packet.LayerSync ? 0x20 : 0x00)
						| (packet.KeyIndex & 0x1f)));
				}
			}

			bytes.AddRange(packet.Payload);

			return bytes.ToArray();
		}

		public static Vp8Packet[] Packetize(Byte[] encodedData)
		{
			Int32 offset = 0;

			var packets = new List<Vp8Packet>();

			// One byte is held back for the descriptor: these packets leave extended control
			// unset, so GetBytes writes a single descriptor byte and each packet stays within 1050
			// bytes.
			var payloadSize = MaxPacketSize - 1;
			var packetCount = (Int32)MathAssistant.Ceil((Double)encodedData.Length / (Double)payloadSize);
			// Empty input still yields one packet with an empty payload.
			if (packetCount == 0) packetCount = 1;
			var average = encodedData.Length / packetCount;
			// 2500 bytes gives ceil(2500 / 1049) = 3 packets, average 833 and mod 1, so sizes 834,
			// 833, 833.
			var mod = encodedData.Length - (packetCount * average);

			for (var i = 0; i < packetCount; i++)
			{
				var size = average;
				if (i < mod)
				{
					size++;
				}

				// Only the first packet marks the start of the partition; Vp8Accumulator takes
				// that bit as a fragment's First flag.
				packets.Add(new Vp8Packet() { StartOfPartition = (i == 0), Payload = BitAssistant.SubArray(encodedData, offset, size) });

				offset += size;
			}
			return packets.ToArray();
		}

		public static Byte[] Depacketize(Vp8Packet[] packets)
		{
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

		/// <summary>
		/// These pass this packet's payload to the Vp8Padep readers, which take the frame header
		/// from its first ten bytes; GetWidth and GetHeight return 0 whenever IsKeyFrame is false.
		/// </summary>
		public Boolean IsKeyFrame()
		{
			return Vp8Padep.IsKeyFrame(Payload);
		}

		public Int32 GetWidth()
		{
			return Vp8Padep.GetWidth(Payload);
		}

		public Int32 GetHeight()
		{
			return Vp8Padep.GetHeight(Payload);
		}
	}
}
