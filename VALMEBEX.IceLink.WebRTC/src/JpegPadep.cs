/*
 * Sends an encoded JPEG frame as JpegPacket fragments that share one timestamp, with only the last
 * one marked. On receipt, parsed fragments collect in an accumulator until a marked packet
 * arrives; the joined frame is then returned and the accumulator reset.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class JpegPadep : VideoPadep
	{
		private JpegAccumulator Accumulator = new JpegAccumulator();

		public JpegPadep()
		{
		}

		public override RTPPacket[] Packetize(Byte[] encodedFrame, Int32 clockRate)
		{
			try
			{
				var packets = JpegPacket.Packetize(encodedFrame);
				var rtpPackets = new RTPPacket[packets.Length];
				var timestamp = GetNextTimestamp(clockRate);

				for (var i = 0; i < packets.Length; i++)
				{
					var payload = packets[i];
					rtpPackets[i] = new RTPPacket(payload.GetBytes()) { Marker = i == packets.Length - 1, Timestamp = timestamp };
				}

				return rtpPackets;
			}
			catch (Exception ex)
			{
				Log.Error("Could not packetize JPEG frame.", ex);
				return null;
			}
		}

		public override Byte[] Depacketize(RTPPacket packet)
		{
			var jpegPacket = JpegPacket.Parse(packet.Payload);
			Accumulator.Add(jpegPacket);

			Byte[] encodedFrame = null;
			// Unmarked packets return null; only the marked packet releases the frame.
			if (packet.Marker)
			{
				encodedFrame = JpegPacket.Depacketize(Accumulator.Packets);
				Accumulator.Reset();
			}

			return encodedFrame;
		}
	}
}
