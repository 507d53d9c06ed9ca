using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Ring buffer of received packets indexed by extended sequence number; it releases packets in
	/// order and builds generic NACKs for gaps.
	/// </summary>
	internal class RemoteCaptureNackBuffer
	{
		public string Name { get; private set; }
		public int Length { get; private set; }
		public int RetransmissionTimeout { get; set; }
		private RTPPacket[] Buffer;

		private int HighestSequenceNumber = -1;
		private long HighestTimestamp = -1;
		private List<string> RecentTimestampsUsedToNack;
		private Dictionary<string, string> RecentNackedPacketIndexes;
		private long HighestPacketIndex;
		private const int TicksPerMilli = 10 * 1000;
		private long SequenceNumberRolloverCounter;
		private long TimestampRolloverCounter;

		public RemoteCaptureNackBuffer(string name, int size)
		{
			Name = name;
			Buffer = new RTPPacket[size];
			RecentTimestampsUsedToNack = new List<string>();
			RecentNackedPacketIndexes = new Dictionary<string, string>();
		}

		public bool Write(RTPPacket packet)
		{
			// Find place where packet will be saved.
			long packetIndex = GetPacketIndex(packet.SequenceNumber);
			if (packetIndex < 0)
			{
				// The packet is from before the start of the stream and has no slot.
				return false;
			}
			// The modulo is applied before the cast to int, the same order GetPacket uses.
			int bufferIndex = (int)(packetIndex % Buffer.Length);
			RTPPacket existingPacket = Buffer[bufferIndex];
			// A packet whose extended timestamp is older than the one already in the slot is
			// rejected as stale.
			if (existingPacket != null && GetLongTimestamp(existingPacket.Timestamp) > GetLongTimestamp(packet.Timestamp))
			{
				return false;
			}
			Buffer[bufferIndex] = packet;
			// Only moves forward, so it tracks the maximum index written.
			HighestPacketIndex = Math.Max(HighestPacketIndex, packetIndex);
			return true;
		}

		public RTPPacket Read(int sequenceNumber, long lastWrittenTimestamp, out RTCPGenericNackPacket nackPacket)
		{
			long packetIndex = GetPacketIndex(sequenceNumber);
			if (packetIndex > HighestPacketIndex)
			{
				// The packet index is in the future, not ready to read yet; or
				// the packet index was too old, and it can't even be found.
				nackPacket = null;
				return null;
			}

			RTPPacket packet = GetPacket(packetIndex);
			if (packet != null)
			{
				RecentTimestampsUsedToNack.Remove(packet.Timestamp.ToString());
				RecentNackedPacketIndexes.Remove(packetIndex.ToString());
				nackPacket = null;
				return packet;
			}

			// Milliseconds, to be compared directly with RetransmissionTimeout.
			long now = DateTime.UtcNow.Ticks / TicksPerMilli;
			string packetIndexKey = packetIndex.ToString();
			if (RecentNackedPacketIndexes.ContainsKey(packetIndexKey))
			{
				long lastNackTicks = ParseAssistant.ParseLongValue(RecentNackedPacketIndexes[packetIndexKey]);
				if (lastNackTicks > 0)
				{
					long millisSinceLastNack = now - lastNackTicks;
					if (millisSinceLastNack < RetransmissionTimeout)
					{
						// Too soon to nack the same packet again.
						// Another peer may already be asking for the same packet.
						// Let's give them a chance to get it.
						nackPacket = null;
						return null;
					}
				}
			}

			if (lastWrittenTimestamp != -1)
			{
				string timestampKey = lastWrittenTimestamp.ToString();
				if (RecentTimestampsUsedToNack.Contains(timestampKey))
				{
					// Too soon to nack the same video frame package again.
					// Another peer may already be asking for the same package.
					// Let's give them a chance to get it.
					nackPacket = null;
					return packet;
				}
				else
				{
					// Only let a single peer ask for this missing packet.
					// No need to bombard the network with repeated requests
					// for the same set of packets, at least not initially.
					RecentTimestampsUsedToNack.Add(timestampKey);
				}
			}

			long delta = HighestPacketIndex - packetIndex;
			nackPacket = new RTCPGenericNackPacket();
			RTCPFbGenericNack rtcpGenericNackPacket = new RTCPFbGenericNack();
			rtcpGenericNackPacket.PacketId = sequenceNumber;
			// The NACK's bitmask also marks up to 16 following packets that are missing, but only
			// ones below the highest written index.
			for (int i = 1; i <= 16; i++)
			{
				if (delta > i)
				{
					rtcpGenericNackPacket.SetLostPacketIdPlus(i, GetPacket(packetIndex + i) == null);
				}
			}
			nackPacket.AddGenericNACK(rtcpGenericNackPacket);
			RecentNackedPacketIndexes[packetIndexKey] = now.ToString();
			return null;
		}

		private RTPPacket GetPacket(long packetIndex)
		{
			int bufferIndex = (int)(packetIndex % Buffer.Length);
			RTPPacket packet = Buffer[bufferIndex];
			// The slot may hold a packet from another lap of the ring, so its sequence number has
			// to match as well.
			if (packet != null && packet.SequenceNumber == (packetIndex % 65536L))
			{
				return packet;
			}
			return null;
		}

		/// <summary>
		/// Extends the 16-bit sequence number with a rollover count; a jump of more than half the
		/// range is read as a wrap in one direction or the other.
		/// </summary>
		private long GetPacketIndex(int sequenceNumber)
		{
			if (HighestSequenceNumber == -1)
			{
				HighestSequenceNumber = sequenceNumber;
				return sequenceNumber;
			}
			long rolloverCount;
			if (HighestSequenceNumber < 32768)
			{
				if (sequenceNumber - HighestSequenceNumber > 32768)
				{
					// A late packet from before the wrap belongs to the previous cycle; for
					// example, highest 5 and incoming 65530 give index 65530 at count 0 after one
					// wrap.
					rolloverCount = (SequenceNumberRolloverCounter - 1) % 4294967296L;
				}
				else
				{
					rolloverCount = SequenceNumberRolloverCounter;
					HighestSequenceNumber = MathAssistant.Max(HighestSequenceNumber, sequenceNumber);
				}
			}
			else
			{
				if (HighestSequenceNumber - 32768 > sequenceNumber)
				{
					rolloverCount = (SequenceNumberRolloverCounter + 1) % 4294967296L;
					HighestSequenceNumber = sequenceNumber;
					SequenceNumberRolloverCounter = rolloverCount;
				}
				else
				{
					rolloverCount = SequenceNumberRolloverCounter;
					HighestSequenceNumber = MathAssistant.Max(HighestSequenceNumber, sequenceNumber);
				}
			}
			return 65536L * rolloverCount + sequenceNumber;
		}

		/// <summary>
		/// Same extension for 32-bit RTP timestamps, using half the range, 2^31, as the wrap test.
		/// </summary>
		private long GetLongTimestamp(long timestamp)
		{
			if (HighestTimestamp == -1)
			{
				HighestTimestamp = timestamp;
				return timestamp;
			}
			long rolloverCount;
			if (HighestTimestamp < 2147483648L)
			{
				if (timestamp - HighestTimestamp > 2147483648L)
				{
					rolloverCount = (TimestampRolloverCounter - 1) % 4294967296L;
				}
				else
				{
					rolloverCount = TimestampRolloverCounter;
					HighestTimestamp = MathAssistant.Max(HighestTimestamp, timestamp);
				}
			}
			else
			{
				if (HighestTimestamp - 2147483648L > timestamp)
				{
					rolloverCount = (TimestampRolloverCounter + 1) % 4294967296L;
					HighestTimestamp = timestamp;
					TimestampRolloverCounter = rolloverCount;
				}
				else
				{
					rolloverCount = TimestampRolloverCounter;
					HighestTimestamp = MathAssistant.Max(HighestTimestamp, timestamp);
				}
			}
			return 4294967296L * rolloverCount + timestamp;
		}
	}
}
