using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a VideoPadep that groups frames into single full packets.
	/// </summary>
	public class BasicVideoPadep : VideoPadep
	{
		/// <summary>
		/// Creates a new instance of the basic video packetizer-depacketizer class.
		/// </summary>
		public BasicVideoPadep()
			: base()
		{
		}

		/// <summary>
		/// Packetizes the encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <returns>The resulting packets.</returns>
		public override RTPPacket[] Packetize(byte[] encodedFrame, int clockRate)
		{
			try
			{
				// The whole encoded frame goes into a single packet however large it is.
				List<RTPPacket> packets = new List<RTPPacket>();
				packets.Add(new RTPPacket(encodedFrame)
				{
					Marker = true,
					Timestamp = GetNextTimestamp(clockRate),
				});
				return packets.ToArray();
			}
			catch (Exception ex)
			{
				// Any failure is logged and null is returned rather than thrown, so callers must
				// check for null.
				Log.Error("Could not packetize video frame.", ex);
				return null;
			}
		}

		/// <summary>
		/// Depacketizes the packet.
		/// </summary>
		/// <param name="packet">The packet.</param>
		/// <returns>The encoded frame.</returns>
		public override byte[] Depacketize(RTPPacket packet)
		{
			return packet.Payload;
		}
	}
}
