using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	internal class RemoteCaptureDelayedReceiveArgs
	{
		public RemoteCaptureDelayedReceiveArgs(LinkReceiveRTPArgs receiveArgs, long timestamp)
		{
			ReceiveArgs = receiveArgs;
			Timestamp = timestamp;
		}

		public LinkReceiveRTPArgs ReceiveArgs
		{
			get;
			set;
		}

		public long Timestamp
		{
			get;
			set;
		}

		/// <summary>
		/// A delayed packet is ready once the given time has reached its timestamp.
		/// </summary>
		public bool IsReady(long timestamp)
		{
			return Timestamp <= timestamp;
		}
	}

	internal class RemoteCaptureJitterBuffer
	{
		/// <summary>
		/// DateTime ticks are 100 ns each.
		/// </summary>
		private const int TicksPerMillisecond = 10000;
		private const int TicksPerSecond = 10000000;

		public RemoteCaptureJitterBuffer(string name, int clockRate, int length, int maxLength)
		{
			Name = name;
			Length = length;
			MaxLength = maxLength;
			ClockRate = clockRate;
		}

		public string Name { get; private set; }

		public int Length { get; private set; }
		public int MinLength { get; private set; }
		public int MaxLength { get; private set; }
		public int ClockRate { get; private set; }

		private List<RTPPacket> Buffer = new List<RTPPacket>();
		private int LastReturnedSequenceNumber = -1;
		private long TimestampRolloverCounter = 0;
		private long LastIncreaseTimestamp = -1;
		private int IncreaseMillis = 10;
		/// <summary>
		/// The buffer length is raised at most once per second.
		/// </summary>
		private int MinIncreaseInterval = TicksPerSecond;
		private long HighestTimestamp = -1;

		private bool CanIncreaseLength()
		{
			// do not increase length if did so recently
			if (LastIncreaseTimestamp == -1)
			{
				return true;
			}
			return (System.DateTime.UtcNow.Ticks - LastIncreaseTimestamp) > MinIncreaseInterval;
		}

		private void IncreaseLength()
		{
			// Grows by 10 ms each time, never beyond MaxLength.
			int newLength = VALMEBEX.MathAssistant.Min(Length + IncreaseMillis, MaxLength);
			if (newLength != Length)
			{
				Log.InfoFormat("Increasing {0} jitter buffer length to {1} ms.", new string[] { Name, newLength.ToString() });
				Length = newLength;
			}
			LastIncreaseTimestamp = System.DateTime.UtcNow.Ticks;
		}

		public bool Push(RTPPacket packet)
		{
			// Get sequence number delta with return sequence number.
			if (LastReturnedSequenceNumber != -1)
			{
				int seqDelta = RTPPacket.GetSequenceNumberDelta(packet.SequenceNumber, LastReturnedSequenceNumber);
				// A negative delta means the packet is older than one already handed out, so it is
				// dropped.
				if (seqDelta < 0)
				{
					// discard packet because it is old

					// increase the length, underbuffering has occured
					if (CanIncreaseLength())
					{
						IncreaseLength();
					}
					return false;
				}
			}

			Buffer.Add(packet);

			// Sorted after every push so Buffer[0] is always the earliest sequence number.
			Sort.QuickSort(Buffer, CompareSequenceNumbers);

			return true;
		}

		public RTPPacket[] Pull()
		{
			List<RTPPacket> output = new List<RTPPacket>();
			// Packets are released while the span between newest and oldest exceeds Length; at
			// 90000 Hz a span of 9000 units is 100 ms.
			while (GetDeltaMillis() > Length)
			{
				RTPPacket packet = Buffer[0];
				LastReturnedSequenceNumber = packet.SequenceNumber;
				output.Add(packet);

				Buffer.RemoveAt(0);
			}
			return output.ToArray();
		}

		private int GetDeltaMillis()
		{
			if (Buffer.Count == 0)
			{
				return -1;
			}
			int delta = (int)((GetLongTimestamp(Buffer[Buffer.Count - 1].Timestamp) - GetLongTimestamp(Buffer[0].Timestamp)) * 1000 / ClockRate);
			if (delta < 0)
			{
				VALMEBEX.Log.Debug("Timestamp reset detected on the remote stream.");
				// Returning more than Length keeps Pull draining until the buffer is empty.
				return Length + 1; // full flush of buffer
			}
			return delta;
		}

		private CompareResult CompareSequenceNumbers(RTPPacket packet1, RTPPacket packet2)
		{
			int seqDelta = RTPPacket.GetSequenceNumberDelta(packet1.SequenceNumber, packet2.SequenceNumber);
			if (seqDelta > 0)
			{
				return CompareResult.Before;
			}
			if (seqDelta < 0)
			{
				return CompareResult.After;
			}
			return CompareResult.Equal;
		}

		/// <summary>
		/// Unwraps 32-bit RTP timestamps into a continuous value: 2^32 * rollovers + timestamp.
		/// </summary>
		private long GetLongTimestamp(long timestamp)
		{
			if (HighestTimestamp == -1)
			{
				HighestTimestamp = timestamp;
				return timestamp;
			}

			long counter;

			if (HighestTimestamp < 0x80000000)
			{
				// the highest timestamp is less than mid-range
				// check if current timestamp is at the top boundary, suggesting that there was a rollover, and we're catching the tail end of that event
				if ((timestamp - HighestTimestamp) > 0x80000000)
				{
					// the rollover counter needs to be negative one
					counter = (TimestampRolloverCounter - 1) % 0x100000000;
				}
				else
				{
					// normal
					counter = TimestampRolloverCounter;
					HighestTimestamp = VALMEBEX.MathAssistant.Max(HighestTimestamp, timestamp);
				}
			}
			else
			{
				// the highest timestamp is greater than mid-range
				// check if the current timestamp is at the bottom boundary, suggesting that the rollover already happened
				if ((HighestTimestamp - 0x80000000) > timestamp)
				{
					// there is a rollover
					counter = (TimestampRolloverCounter + 1) % 0x100000000;
					HighestTimestamp = timestamp;
					TimestampRolloverCounter = counter;
				}
				else
				{
					// normal
					counter = TimestampRolloverCounter;
					HighestTimestamp = VALMEBEX.MathAssistant.Max(HighestTimestamp, timestamp);
				}
			}

			return 4294967296 * counter + timestamp;
		}
	}
}
