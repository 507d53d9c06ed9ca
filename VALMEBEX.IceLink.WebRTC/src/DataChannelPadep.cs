/*
 * Gives data-channel packetizers an RTP timestamp that grows with the wall-clock gap between
 * calls; each call returns the value left by the previous call, so the first returns 0.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public abstract class DataChannelPadep : Padep
	{
		private Int64 Timestamp = 0;
		private Int64 LastPacketTicks = 0;

		public abstract RTPPacket[] Packetize(Byte[] encodedFrame, Int32 clockRate);

		protected DataChannelPadep()
		{
		}

		public Int64 GetNextTimestamp(Int32 clockRate)
		{
			var timestamp = Timestamp;

			var packetTicks = DateTime.UtcNow.Ticks;
			if (LastPacketTicks > 0)
			{
				var ticksDifference = packetTicks - LastPacketTicks;
				if (ticksDifference > 0)
				{
					// Integer math: calls 100 ms (1,000,000 ticks) apart give 10, which at 90000
					// Hz is an advance of 9000; gaps over one second give 0 and no advance.
					var sampleRate = TimeSpan.TicksPerSecond / ticksDifference;
					if (sampleRate > 0)
					{
						Timestamp += clockRate / sampleRate;
					}
				}
			}
			LastPacketTicks = packetTicks;

			return timestamp;
		}
	}
}
