using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a AudioPadep that groups frames into single full packets.
	/// </summary>
	public class BasicAudioPadep : AudioPadep
	{
		/// <summary>
		/// Creates a new instance of the basic audio packetizer-depacketizer class.
		/// </summary>
		public BasicAudioPadep()
			: base()
		{
		}

		/// <summary>
		/// Packetizes the encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <param name="packetTime">The packet time, in milliseconds.</param>
		/// <returns>The resulting packets.</returns>
		public override RTPPacket[] Packetize(byte[] encodedFrame, int clockRate, int packetTime)
		{
			return Packetize(encodedFrame, clockRate, packetTime, false);
		}

		/// <summary>
		/// Packetizes the encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <param name="packetTime">The packet time, in milliseconds.</param>
		/// <param name="resetTimestamp">Whether to reset the timestamp.</param>
		/// <returns>The resulting packets.</returns>
		public RTPPacket[] Packetize(byte[] encodedFrame, int clockRate, int packetTime, bool resetTimestamp)
		{
			try
			{
				// The whole encoded frame goes into a single packet, with no splitting.
				List<RTPPacket> packets = new List<RTPPacket>();
				packets.Add(new RTPPacket(encodedFrame)
				{
					Marker = false,
					Timestamp = GetNextTimestamp(clockRate, packetTime, resetTimestamp),
				});
				return packets.ToArray();
			}
			catch (Exception ex)
			{
				// Any failure is logged and null is returned instead of throwing.
				Log.Error("Could not packetize audio frame.", ex);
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
			// Returns the payload as it is, matching the single packet per frame that Packetize
			// produces.
			return packet.Payload;
		}
	}
}
