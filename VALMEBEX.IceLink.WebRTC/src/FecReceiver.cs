using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Receives RED packets (RFC 2198) that carry media or ULP FEC (RFC 5109), hands every media
	/// packet on at once and every packet rebuilt from FEC as soon as it can be rebuilt.
	/// </summary>
	internal class FecReceiver
	{
		private FecContext Context = new FecContext();
		private List<FecReceivedPacket> ReceivedPackets = new List<FecReceivedPacket>();
		private List<FecRecoveredPacket> RecoveredPackets = new List<FecRecoveredPacket>();
		private DoubleAction<FecRawPacket, bool> Callback;

		/// <param name="callback">Called with each media packet (a full RTP packet) and whether it was rebuilt.</param>
		public FecReceiver(DoubleAction<FecRawPacket, bool> callback)
		{
			Callback = callback;
		}

		/// <summary>
		/// Gets the number of RED packets taken in.
		/// </summary>
		public int NumPackets { get; private set; }

		/// <summary>
		/// Gets the number of FEC blocks taken in.
		/// </summary>
		public int NumFecPackets { get; private set; }

		/// <summary>
		/// Gets the number of media packets rebuilt.
		/// </summary>
		public int NumRecoveredPackets { get; private set; }

		/// <summary>
		/// Gets whether the last RED packet taken in carried FEC only.
		/// </summary>
		public bool LastPacketReceivedSoloFec { get; private set; }

		/// <summary>
		/// Takes in one RED packet: a single block, or a redundant block before the primary one.
		/// </summary>
		/// <param name="rtpHeaderLength">The RTP header length.</param>
		/// <param name="sequenceNumber">The RTP sequence number.</param>
		/// <param name="data">The RTP packet.</param>
		/// <param name="length">The RTP packet length.</param>
		/// <param name="fecPayloadType">The payload type that marks a FEC block.</param>
		/// <returns>False if the packet is malformed.</returns>
		public bool AddReceivedRedPacket(int rtpHeaderLength, int sequenceNumber, byte[] data, int length, int fecPayloadType)
		{
			if (length < rtpHeaderLength + 1)
			{
				return false;
			}
			int offset = rtpHeaderLength;
			int blockLength = -1;
			int blockPayloadType = data[offset] & 0x7F;
			if ((data[offset] & 0x80) != 0)
			{
				// F set: 4-byte header of the redundant block (PT, timestamp offset, 10-bit
				// length), then the 1-byte header of the primary block.
				if (length < offset + 5)
				{
					return false;
				}
				blockLength = ((data[offset + 2] & 0x03) << 8) | data[offset + 3];
				if ((data[offset + 4] & 0x80) != 0 || offset + 5 + blockLength > length)
				{
					return false;
				}
				offset += 5;
				AddBlock(sequenceNumber, data, rtpHeaderLength, blockPayloadType, offset, blockLength, fecPayloadType);
				offset += blockLength;
				blockPayloadType = data[rtpHeaderLength + 4] & 0x7F;
			}
			else
			{
				offset += 1;
			}
			AddBlock(sequenceNumber, data, rtpHeaderLength, blockPayloadType, offset, length - offset, fecPayloadType);
			LastPacketReceivedSoloFec = (blockLength == -1 && blockPayloadType == fecPayloadType);
			NumPackets++;
			return true;
		}

		private void AddBlock(int sequenceNumber, byte[] data, int rtpHeaderLength, int payloadType, int offset, int length, int fecPayloadType)
		{
			FecReceivedPacket received = new FecReceivedPacket();
			received.SequenceNumber = sequenceNumber;
			received.Raw = new FecRawPacket();
			received.IsFec = (payloadType == fecPayloadType);
			if (received.IsFec)
			{
				NumFecPackets++;
				received.SynchronizationSource = NetworkBuffer.ReadData32(data, 8);
				BitAssistant.Copy(data, offset, received.Raw.Data, 0, length);
				received.Raw.Length = length;
			}
			else
			{
				// The media packet is its RTP header, with the block's payload type, and the block.
				BitAssistant.Copy(data, 0, received.Raw.Data, 0, rtpHeaderLength);
				received.Raw.Data[1] = (byte)((data[1] & 0x80) | payloadType);
				BitAssistant.Copy(data, offset, received.Raw.Data, rtpHeaderLength, length);
				received.Raw.Length = rtpHeaderLength + length;
			}
			ReceivedPackets.Add(received);
		}

		/// <summary>
		/// Hands on the media packets taken in since the last call, then the packets FEC rebuilds.
		/// </summary>
		public bool ProcessReceivedFec()
		{
			foreach (FecReceivedPacket received in ReceivedPackets)
			{
				if (!received.IsFec)
				{
					Callback(received.Raw, false);
				}
			}
			if (!Context.Decode(ReceivedPackets, RecoveredPackets))
			{
				return false;
			}
			foreach (FecRecoveredPacket recovered in RecoveredPackets)
			{
				if (recovered.WasRecovered && !recovered.Returned)
				{
					recovered.Returned = true;
					NumRecoveredPackets++;
					Callback(recovered.Raw, true);
				}
			}
			return true;
		}
	}
}
