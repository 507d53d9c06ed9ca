/*
 * Wraps each encoded data frame in one RTP packet, timestamped by the base class, and on receipt
 * returns the packet's payload unchanged, so nothing is split or reassembled.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class BasicDataChannelPadep : DataChannelPadep
	{
		public BasicDataChannelPadep()
		{
		}

		public override RTPPacket[] Packetize(Byte[] encodedFrame, Int32 clockRate)
		{
			try
			{
				var rtpPackets = new List<RTPPacket>();
				// The lone packet ends the frame, so its marker is set.
				rtpPackets.Add(new RTPPacket(encodedFrame) { Marker = true, Timestamp = GetNextTimestamp(clockRate) });
				return rtpPackets.ToArray();
			}
			catch (Exception ex)
			{
				Log.Error("Could not packetize data frame.", ex);
				return null;
			}
		}

		public override Byte[] Depacketize(RTPPacket packet)
		{
			return packet.Payload;
		}
	}
}
