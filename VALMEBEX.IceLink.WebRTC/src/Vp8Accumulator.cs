/*
 * Reassembles VP8 frames from RTP packets by grouping fragments under their RTP timestamp. An
 * assembled frame is returned once its group completes. ClearAged ages every pending group by one
 * and drops those that reach Vp8FragmentedPacket.MaxAge.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class Vp8Accumulator
	{
		private Dictionary<String, Vp8FragmentedPacket> FragmentedPacketsMap = new Dictionary<String, Vp8FragmentedPacket>();

		public Vp8Accumulator()
		{
		}

		public Int32 ClearAged()
		{
			// Keys are copied first because removing entries while enumerating the dictionary's
			// keys throws.
			var timestamps = new List<String>();
			foreach (var timestamp in FragmentedPacketsMap.Keys)
			{
				timestamps.Add(timestamp);
			}

			var discarded = 0;
			foreach (var timestamp in timestamps)
			{
				var fragmentedPacket = FragmentedPacketsMap[timestamp];
				fragmentedPacket.IncreaseAge();
				if (fragmentedPacket.IsAged)
				{
					FragmentedPacketsMap.Remove(timestamp);
					discarded++;
				}
			}

			return discarded;
		}

		public Byte[] Add(RTPPacket rtpPacket)
		{
			var fragment = ExtractFragment(rtpPacket);

			// A packet that both starts the partition and carries the marker is a whole frame and
			// skips grouping.
			if (fragment.First && fragment.Last)
			{
				return fragment.Data;
			}
			else
			{
				// A frame's fragments share one RTP timestamp, which keys its pending group.
				var timestamp = rtpPacket.Timestamp.ToString();
				Vp8FragmentedPacket fragmentedPacket = null;
				if (FragmentedPacketsMap.TryGetValue(timestamp, out fragmentedPacket))
				{
					fragmentedPacket.Add(fragment);
					if (fragmentedPacket.IsComplete)
					{
						FragmentedPacketsMap.Remove(timestamp);
						return fragmentedPacket.Assemble();
					}
				}
				else
				{
					FragmentedPacketsMap[timestamp] = new Vp8FragmentedPacket(fragment);
				}
			}

			return null;
		}

		private Vp8Fragment ExtractFragment(RTPPacket rtpPacket)
		{
			var vp8Packet = Vp8Packet.ParseBytes(rtpPacket.Payload);

			var fragment = new Vp8Fragment();
			fragment.First = vp8Packet.StartOfPartition;
			fragment.Last = rtpPacket.Marker;
			fragment.SequenceNumber = rtpPacket.SequenceNumber;
			fragment.Data = vp8Packet.Payload;

			return fragment;
		}
	}
}
