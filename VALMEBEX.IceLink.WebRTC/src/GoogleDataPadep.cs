/*
 * Converts frames to and from RTP packets using GoogleDataPacket framing. Packetize gives every
 * RTP packet of a frame one timestamp and sets the marker only on the last. Depacketize keeps one
 * accumulator per synchronization source. It returns the joined frame when an end-of-partition
 * packet arrives and null otherwise.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class GoogleDataPadep : DataChannelPadep
	{
		private Dictionary<String, GoogleDataAccumulator> Accumulators = new Dictionary<string, GoogleDataAccumulator>();
		private Object AccumulatorsLock = new Object();

		public GoogleDataPadep() : base() { }

		public override RTPPacket[] Packetize(Byte[] encodedFrame, Int32 clockRate)
		{
			try
			{
				var packets = GoogleDataPacket.Packetize(encodedFrame);
				RTPPacket[] rtpPackets = new RTPPacket[packets.Length];
				Int64 timestamp = GetNextTimestamp(clockRate);
				for (Int32 i = 0; i < rtpPackets.Length; i++)
				{
					GoogleDataPacket packet = packets[i];
					rtpPackets[i] = new RTPPacket(packet.GetBytes())
					{
						Marker = (i == (rtpPackets.Length - 1)),
						Timestamp = timestamp
					};
				}
				return rtpPackets;
			}
			catch (Exception ex)
			{
				Log.Error("Could not packetize Google-Data frame.", ex);
				// A failure while splitting is logged and reported to the caller as null rather
				// than thrown.
				return null;
			}
		}

		public override Byte[] Depacketize(RTPPacket packet)
		{
			GoogleDataPacket googPacket = GoogleDataPacket.ParseBytes(packet.Payload);
			if (googPacket == null)
			{
				return null;
			}

			GoogleDataAccumulator accumulator = null;
			string key = packet.SynchronizationSource.ToString();
			// The lock covers only the dictionary lookup and insertion, and the accumulator itself
			// is used outside it.
			lock (AccumulatorsLock)
			{
				if (!Accumulators.TryGetValue(key, out accumulator))
				{
					accumulator = new GoogleDataAccumulator();
					Accumulators[key] = accumulator;
				}
			}
			accumulator.Add(googPacket);

			Byte[] data = null;
			if (googPacket.EndOfPartition)
			{
				data = GoogleDataPacket.Depacketize(accumulator.Packets);
				accumulator.Reset();
			}
			return data;
		}

	}
}
