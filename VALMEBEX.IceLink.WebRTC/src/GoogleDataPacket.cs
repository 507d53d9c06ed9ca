/*
 * Defines a data packet made of four reserved bytes, a flag byte and a payload. Packetize splits
 * encoded data into near-equal payloads that fit MaxPacketSize and flags the first and last
 * packets. GetBytes and ParseBytes convert packets to and from bytes, and Depacketize concatenates
 * payloads in array order.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class GoogleDataPacket
	{
		public const int MaxPacketSize = 1050;
		private static Byte ZeroByte = 0;
		private static byte[] ReservedBytes = new byte[] { ZeroByte, ZeroByte, ZeroByte, ZeroByte };

		public GoogleDataPacket() { }

		public bool StartOfPartition { get; set; }
		public bool EndOfPartition { get; set; }
		public Byte[] Payload { get; set; }

		public static GoogleDataPacket ParseBytes(Byte[] packetBytes)
		{
			// Five bytes is the minimum (four reserved bytes plus the flag byte), so the payload
			// may be empty.
			if (packetBytes.Length < 5)
			{
				return null;
			}

			Int32 i = 4;
			GoogleDataPacket packet = new GoogleDataPacket();
			// Bit 0 marks the start of a partition and bit 1 the end, and the reserved bytes at
			// offsets 0 to 3 are skipped unread.
			Byte field = packetBytes[i++];
			if ((field & 1) == 1)
			{
				packet.StartOfPartition = true;
			}
			if ((field & 2) == 2)
			{
				packet.EndOfPartition = true;
			}
			packet.Payload = BitAssistant.SubArray(packetBytes, i);
			return packet;
		}

		public Byte[] GetBytes()
		{
			return GetBytes(this);
		}

		public static Byte[] GetBytes(GoogleDataPacket packet)
		{
			ByteCollection packetBytes = new ByteCollection();
			packetBytes.AddRange(ReservedBytes);
			// Bit 0x20 is set in every written flag byte, and ParseBytes ignores it.
			Int32 field = 0x20;
			if (packet.StartOfPartition)
			{
				field |= 1;
			}
			if (packet.EndOfPartition)
			{
				field |= 2;
			}
			packetBytes.Add((Byte)field);
			packetBytes.AddRange(packet.Payload);
			return packetBytes.ToArray();
		}

		public static GoogleDataPacket[] Packetize(Byte[] encodedData)
		{
			Int32 pos = 0;
			List<GoogleDataPacket> packets = new List<GoogleDataPacket>();
			// This gives 1050 - 4 - 1 = 1045 payload bytes per packet.
			int payloadSize = MaxPacketSize - ReservedBytes.Length - 1; //minus 1 for field byte
			// For 2092 bytes, count = ceil(2092 / 1045) = 3, small = 697 and remainder = 1, so the
			// payloads are 698, 697 and 697 bytes.
			int count = (int)MathAssistant.Ceil(encodedData.Length / (double)payloadSize);
			// Empty input still yields one packet with an empty payload, flagged as both start and
			// end.
			if (count == 0)
			{
				count = 1;
			}
			
			int small = encodedData.Length / count;
			int remainder = encodedData.Length - (count * small);
			int size;
			for (int i = 0; i < count; i++)
			{
				
				if (i < remainder) // Each of the first "extra" partitions gets 1 more byte, to make up for the remainder
				{
					size = small + 1;
				}
				else
				{
					size = small;
				}

				packets.Add(new GoogleDataPacket()
				{
					StartOfPartition = i == 0,
					EndOfPartition = i == count - 1,
					Payload = BitAssistant.SubArray(encodedData, pos, size),
				});
				pos += size;
			}
			return packets.ToArray();
		}

		public static Byte[] Depacketize(GoogleDataPacket[] packets)
		{
			Int32 totalPayloadSize = 0;
			// Every packet must have a non-null Payload, since both passes read its Length.
			foreach (GoogleDataPacket packet in packets)
			{
				totalPayloadSize += packet.Payload.Length;
			}
			Int32 pos = 0;
			Byte[] encodedData = new Byte[totalPayloadSize];
			foreach (GoogleDataPacket packet in packets)
			{
				BitAssistant.Copy(packet.Payload, 0, encodedData, pos, packet.Payload.Length);
				pos += packet.Payload.Length;
			}
			return encodedData;
		}
	}
}
