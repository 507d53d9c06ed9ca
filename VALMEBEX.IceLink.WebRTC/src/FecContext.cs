using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// ULP forward error correction (RFC 5109, one protection level): builds repair packets
	/// over a group of RTP media packets, and rebuilds lost media packets from the repair packets
	/// and the media packets that arrived.
	/// </summary>
	/// <remarks>
	/// A repair packet is a 10-byte FEC header (E, L, P/X/CC recovery, M/PT recovery, SN base, TS
	/// recovery, length recovery) and a ULP level header (protection length and a 16-bit mask, or
	/// a 48-bit one when L is set) followed by the XOR of the protected packets' bytes after their
	/// 12-byte RTP header. Bit i of the mask stands for sequence number SN base + i.
	/// </remarks>
	internal class FecContext
	{
		private const int RtpHeaderLength = 12;
		private const int FecHeaderLength = 10;
		private const int UlpHeaderLength = 4;
		private const int UlpHeaderLengthLongMask = 8;

		/// <summary>
		/// The most media packets one repair packet covers, and the most packets of either kind
		/// kept for recovery.
		/// </summary>
		public const int MaxMediaPackets = 48;

		/// <summary>
		/// Repair packets still waiting for a media packet to rebuild, oldest first.
		/// </summary>
		private List<FecPacket> FecPackets = new List<FecPacket>();

		/// <summary>
		/// Gets the most bytes a repair packet adds to the largest payload it protects.
		/// </summary>
		public static int PacketOverhead
		{
			get { return FecHeaderLength + UlpHeaderLengthLongMask; }
		}

		/// <summary>
		/// Builds repair packets for a group of media packets (full RTP packets in order).
		/// </summary>
		/// <param name="mediaPackets">The media packets; at most 48, within a span of 48 sequence numbers.</param>
		/// <param name="protectionFactor">0 to 255: n media packets get (n * factor + 128) / 256 repair packets, at least one.</param>
		/// <param name="numImportantPackets">With <paramref name="useUepProtection"/>, the first packets the first repair packet also covers.</param>
		/// <param name="useUepProtection">Whether the important packets get the extra protection.</param>
		/// <param name="maskType">The kind of mask.</param>
		/// <param name="fecPackets">The list the repair packets are added to.</param>
		/// <returns>False when the group cannot be protected.</returns>
		public bool Generate(List<FecRawPacket> mediaPackets, int protectionFactor, int numImportantPackets, bool useUepProtection, FecMaskType maskType, List<FecRawPacket> fecPackets)
		{
			int numMedia = mediaPackets.Count;
			if (numMedia == 0 || numMedia > MaxMediaPackets || protectionFactor < 0 || protectionFactor > 255)
			{
				return false;
			}
			int numFec = (numMedia * protectionFactor + 128) >> 8;
			if (protectionFactor > 0 && numFec == 0)
			{
				numFec = 1;
			}
			if (numFec == 0)
			{
				return true;
			}

			int baseSequenceNumber = NetworkBuffer.ReadData16(mediaPackets[0].Data, 2);
			int[] offsets = new int[numMedia];
			for (int i = 0; i < numMedia; i++)
			{
				if (mediaPackets[i].Length < RtpHeaderLength || mediaPackets[i].Length - RtpHeaderLength + PacketOverhead > FecRawPacket.MaxLength)
				{
					return false;
				}
				offsets[i] = (NetworkBuffer.ReadData16(mediaPackets[i].Data, 2) - baseSequenceNumber) & 0xFFFF;
				if (offsets[i] >= MaxMediaPackets)
				{
					return false;
				}
			}
			bool longMask = offsets[numMedia - 1] >= 16;
			int headerLength = FecHeaderLength + (longMask ? UlpHeaderLengthLongMask : UlpHeaderLength);

			// The table mask numbers the packets of the list; bit i moves to the packet's offset
			// from the base, so packets left out of the list stay unprotected.
			FecPacketMaskTable table = new FecPacketMaskTable(maskType, numMedia);
			byte[] tableMask = table.Table[numMedia - 1][numFec - 1];
			int tableMaskBytes = FecPacketMaskTable.GetMaskBytes(numMedia);

			for (int row = 0; row < numFec; row++)
			{
				FecRawPacket fec = new FecRawPacket();
				byte[] data = fec.Data;
				int protectionLength = 0;
				int lengthRecovery = 0;
				for (int i = 0; i < numMedia; i++)
				{
					bool important = useUepProtection && row == 0 && i < numImportantPackets;
					if (!important && (tableMask[row * tableMaskBytes + i / 8] & (0x80 >> (i % 8))) == 0)
					{
						continue;
					}
					FecRawPacket media = mediaPackets[i];
					int payloadLength = media.Length - RtpHeaderLength;
					data[FecHeaderLength + 2 + offsets[i] / 8] |= (byte)(0x80 >> (offsets[i] % 8));
					data[0] ^= media.Data[0];
					data[1] ^= media.Data[1];
					for (int j = 4; j < 8; j++)
					{
						data[j] ^= media.Data[j];
					}
					lengthRecovery ^= payloadLength;
					for (int j = 0; j < payloadLength; j++)
					{
						data[headerLength + j] ^= media.Data[RtpHeaderLength + j];
					}
					protectionLength = MathAssistant.Max(protectionLength, payloadLength);
				}
				// E is 0; L tells the mask length; the low 6 bits carry the P, X and CC recovery.
				data[0] = (byte)((data[0] & 0x3F) | (longMask ? 0x40 : 0x00));
				NetworkBuffer.WriteData16(baseSequenceNumber, data, 2);
				NetworkBuffer.WriteData16(lengthRecovery, data, 8);
				NetworkBuffer.WriteData16(protectionLength, data, FecHeaderLength);
				fec.Length = headerLength + protectionLength;
				fecPackets.Add(fec);
			}
			return true;
		}

		/// <summary>
		/// Takes in received packets and rebuilds the media packets it can. Received media packets
		/// and rebuilt ones (WasRecovered) are kept in <paramref name="recoveredPackets"/> in
		/// sequence order, at most 48 of them; repair packets are kept here until they are used up.
		/// </summary>
		/// <param name="receivedPackets">The packets received since the last call; emptied.</param>
		/// <param name="recoveredPackets">The media packets known so far, carried between calls.</param>
		public bool Decode(List<FecReceivedPacket> receivedPackets, List<FecRecoveredPacket> recoveredPackets)
		{
			foreach (FecReceivedPacket received in receivedPackets)
			{
				// A repair packet far (a quarter of the sequence space) from a new arrival belongs
				// to an old group, or to the other side of a wrap, and could rebuild wrong packets.
				if (FecPackets.Count > 0 && Math.Abs(received.SequenceNumber - FecPackets[0].SequenceNumber) > 0x3FFF)
				{
					FecPackets.RemoveAt(0);
				}
				if (received.IsFec)
				{
					InsertFecPacket(received, recoveredPackets);
				}
				else
				{
					InsertMediaPacket(received.SequenceNumber, received.Raw, false, recoveredPackets);
				}
			}
			receivedPackets.Clear();
			AttemptRecovery(recoveredPackets);
			return true;
		}

		private void InsertMediaPacket(int sequenceNumber, FecRawPacket raw, bool wasRecovered, List<FecRecoveredPacket> recoveredPackets)
		{
			int index = recoveredPackets.Count;
			while (index > 0 && IsNewer(recoveredPackets[index - 1].SequenceNumber, sequenceNumber))
			{
				index--;
			}
			if (index > 0 && recoveredPackets[index - 1].SequenceNumber == sequenceNumber)
			{
				// Duplicate.
				return;
			}
			FecRecoveredPacket recovered = new FecRecoveredPacket();
			recovered.SequenceNumber = sequenceNumber;
			recovered.Raw = raw;
			recovered.WasRecovered = wasRecovered;
			// Received packets are handed on by the receiver as they arrive; rebuilt ones wait.
			recovered.Returned = !wasRecovered;
			recoveredPackets.Insert(index, recovered);

			foreach (FecPacket fec in FecPackets)
			{
				foreach (FecProtectedPacket protectedPacket in fec.ProtectedPacketList)
				{
					if (protectedPacket.SequenceNumber == sequenceNumber)
					{
						protectedPacket.Raw = raw;
					}
				}
			}
			while (recoveredPackets.Count > MaxMediaPackets)
			{
				recoveredPackets.RemoveAt(0);
			}
		}

		private void InsertFecPacket(FecReceivedPacket received, List<FecRecoveredPacket> recoveredPackets)
		{
			FecRawPacket raw = received.Raw;
			foreach (FecPacket existing in FecPackets)
			{
				if (existing.SequenceNumber == received.SequenceNumber)
				{
					// Duplicate.
					return;
				}
			}
			bool longMask = (raw.Data[0] & 0x40) != 0;
			int maskBytes = longMask ? 6 : 2;
			if (raw.Length < FecHeaderLength + (longMask ? UlpHeaderLengthLongMask : UlpHeaderLength))
			{
				return;
			}
			FecPacket fec = new FecPacket();
			fec.SequenceNumber = received.SequenceNumber;
			fec.SynchronizationSource = received.SynchronizationSource;
			fec.Raw = raw;
			int baseSequenceNumber = NetworkBuffer.ReadData16(raw.Data, 2);
			for (int i = 0; i < maskBytes * 8; i++)
			{
				if ((raw.Data[FecHeaderLength + 2 + i / 8] & (0x80 >> (i % 8))) != 0)
				{
					FecProtectedPacket protectedPacket = new FecProtectedPacket();
					protectedPacket.SequenceNumber = baseSequenceNumber + i;
					foreach (FecRecoveredPacket recovered in recoveredPackets)
					{
						if (recovered.SequenceNumber == protectedPacket.SequenceNumber)
						{
							protectedPacket.Raw = recovered.Raw;
						}
					}
					fec.ProtectedPacketList.Add(protectedPacket);
				}
			}
			if (fec.ProtectedPacketList.Count == 0)
			{
				return;
			}
			FecPackets.Add(fec);
			if (FecPackets.Count > MaxMediaPackets)
			{
				FecPackets.RemoveAt(0);
			}
		}

		/// <summary>
		/// Rebuilds packets while some repair packet lacks exactly one of its packets, since each
		/// rebuilt packet can complete another repair packet. Used-up repair packets are dropped.
		/// </summary>
		private void AttemptRecovery(List<FecRecoveredPacket> recoveredPackets)
		{
			int i = 0;
			while (i < FecPackets.Count)
			{
				FecPacket fec = FecPackets[i];
				FecProtectedPacket missing = null;
				int missingCount = 0;
				foreach (FecProtectedPacket protectedPacket in fec.ProtectedPacketList)
				{
					if (protectedPacket.Raw == null)
					{
						missing = protectedPacket;
						missingCount++;
					}
				}
				if (missingCount == 1)
				{
					FecPackets.RemoveAt(i);
					FecRawPacket raw = Recover(fec, missing.SequenceNumber);
					if (raw != null)
					{
						InsertMediaPacket(missing.SequenceNumber, raw, true, recoveredPackets);
					}
					// A new packet may complete an earlier repair packet: start over.
					i = 0;
				}
				else if (missingCount == 0)
				{
					FecPackets.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
		}

		private FecRawPacket Recover(FecPacket fec, int sequenceNumber)
		{
			byte[] fecData = fec.Raw.Data;
			int headerLength = FecHeaderLength + (((fecData[0] & 0x40) != 0) ? UlpHeaderLengthLongMask : UlpHeaderLength);
			int protectionLength = NetworkBuffer.ReadData16(fecData, FecHeaderLength);
			if (headerLength + protectionLength > fec.Raw.Length)
			{
				return null;
			}
			FecRawPacket raw = new FecRawPacket();
			byte[] data = raw.Data;
			data[0] = fecData[0];
			data[1] = fecData[1];
			BitAssistant.Copy(fecData, 4, data, 4, 4);
			int lengthRecovery = NetworkBuffer.ReadData16(fecData, 8);
			BitAssistant.Copy(fecData, headerLength, data, RtpHeaderLength, protectionLength);
			foreach (FecProtectedPacket protectedPacket in fec.ProtectedPacketList)
			{
				FecRawPacket media = protectedPacket.Raw;
				if (media == null)
				{
					continue;
				}
				int payloadLength = media.Length - RtpHeaderLength;
				if (payloadLength > protectionLength)
				{
					return null;
				}
				data[0] ^= media.Data[0];
				data[1] ^= media.Data[1];
				for (int j = 4; j < 8; j++)
				{
					data[j] ^= media.Data[j];
				}
				lengthRecovery ^= payloadLength;
				for (int j = 0; j < payloadLength; j++)
				{
					data[RtpHeaderLength + j] ^= media.Data[RtpHeaderLength + j];
				}
			}
			if (lengthRecovery > protectionLength)
			{
				return null;
			}
			// Version 2; P, X and CC come from the recovery bits.
			data[0] = (byte)((data[0] & 0x3F) | 0x80);
			NetworkBuffer.WriteData16(sequenceNumber, data, 2);
			NetworkBuffer.WriteData32(fec.SynchronizationSource, data, 8);
			BitAssistant.Set(data, RtpHeaderLength + lengthRecovery, protectionLength - lengthRecovery, 0);
			raw.Length = RtpHeaderLength + lengthRecovery;
			return raw;
		}

		/// <summary>
		/// Whether sequence number a comes after b, allowing for the 16-bit wrap.
		/// </summary>
		private static bool IsNewer(int a, int b)
		{
			int delta = (a - b) & 0xFFFF;
			return delta != 0 && delta < 0x8000;
		}
	}
}
