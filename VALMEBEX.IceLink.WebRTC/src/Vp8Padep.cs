using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class Vp8Padep : VideoPadep
	{
		public Boolean SequenceNumberingViolated { get; private set; }
		private Vp8Accumulator Accumulator = new Vp8Accumulator();

		public Vp8Padep()
		{
		}

		public override RTPPacket[] Packetize(Byte[] encodedFrame, Int32 clockRate)
		{
			try
			{
				var packets = Vp8Packet.Packetize(encodedFrame);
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
				Log.Error("Could not packetize VP8 frame.", ex);
				return null;
			}
		}

		public override Byte[] Depacketize(RTPPacket packet)
		{
			var encodedFrame = Accumulator.Add(packet);
			if (encodedFrame != null)
			{
				var isKeyFrame = IsKeyFrame(encodedFrame);
				if (isKeyFrame)
				{
					SequenceNumberingViolated = false;
				}

				var discarded = Accumulator.ClearAged();
				if (discarded > 0)
				{
					Log.DebugFormat("{0} VP8 packet(s) could not be reassembled and were discarded.", discarded.ToString());
				}
			}
			return encodedFrame;
		}

		/// <summary>
		/// Determines whether the frame is a key frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <returns>True if the frame is a key frame, false if it is a delta frame.</returns>
		public static Boolean IsKeyFrame(Byte[] encodedFrame)
		{
			return encodedFrame != null && encodedFrame.Length >= 10 && (encodedFrame[0] & 0x1) == 0
				&& encodedFrame[3] == BitAssistant.CastByte(0x9d)
				&& encodedFrame[4] == BitAssistant.CastByte(0x01)
				&& encodedFrame[5] == BitAssistant.CastByte(0x2a);
		}

		/// <summary>
		/// Gets the width from the provided key frame.
		/// </summary>
		/// <param name="encodedKeyFrame">The encoded key frame.</param>
		/// <returns>The width of the provided frame, or 0 if the width could not be determined or if the frame is not a key frame.</returns>
		public static Int32 GetWidth(Byte[] encodedKeyFrame)
		{
			return GetDimension(encodedKeyFrame, true);
		}

		/// <summary>
		/// Gets the height from the provided key frame.
		/// </summary>
		/// <param name="encodedKeyFrame">The encoded key frame.</param>
		/// <returns>The height of the provided frame, or 0 if the height could not be determined or if the frame is not a key frame.</returns>
		public static Int32 GetHeight(Byte[] encodedKeyFrame)
		{
			return GetDimension(encodedKeyFrame, false);
		}

		private static Int32 GetDimension(Byte[] encodedKeyFrame, Boolean width)
		{
			if (IsKeyFrame(encodedKeyFrame) && encodedKeyFrame.Length >= 10)
			{
				var index = width ? 6 : 8;
				var scaling = (encodedKeyFrame[index + 1] >> 6) & 0x3;
				var part1 = encodedKeyFrame[index] & 0xff;
				var part2 = encodedKeyFrame[index + 1] & 0x3f;
				var dimension = (part2 * 256) + part1;

				if (scaling == 0) dimension = dimension;
				else if (scaling == 1) dimension *= 2;
				else if (scaling == 2) dimension = (dimension * 5) / 4;
				else if (scaling == 3) dimension = (dimension * 5) / 3;

				return dimension;
			}
			return 0;
		}
	}
}
