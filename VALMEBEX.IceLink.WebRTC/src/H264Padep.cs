using System;

using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A packetizer/depacketizer for RFC 3984. The packets are accumulated and released
	/// as complete frames.
	/// </summary>
	public class H264Padep : VideoPadep
	{
		/// <summary>
		/// Holds incoming RTP packets until a whole frame can be released.
		/// </summary>
		private H264Accumulator PacketAccumulator = new H264Accumulator();
		
		/// <summary>
		/// Creates a new H264 packetizer/depacketizer.
		/// </summary>
		public H264Padep()
		{
			PacketizationMode = 1;
		}

		/// <summary>
		/// The packetization mode.
		/// </summary>
		public int PacketizationMode
		{
			get;
			set;
		}

		/// <summary>
		/// Packetize an encoded H264 frame according to RFC 3984 and return the packets.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <returns>Packetized RTP packets.</returns>
		public override RTPPacket[] Packetize
			(
				byte[] encodedFrame,
				int clockRate
			)
		{
			try
			{
				H264Packet[] h264Packets = H264Packet.Packetize(encodedFrame, PacketizationMode);
				RTPPacket[] rtpPackets = new RTPPacket[h264Packets.Length];
				// Every packet of one frame shares a timestamp, and the marker bit flags the last
				// one.
				long timestamp = GetNextTimestamp(clockRate);

				//H264 Packets need to have the same timestamp (be in the same batch)
				for (int x = 0; x < h264Packets.Length; x++)
				{
					var h264Packet = h264Packets[x];
					rtpPackets[x] = new RTPPacket(h264Packet.GetBytes())
					{
						//Mark the last RTP frame in the packets set with marker bit.
						Marker = (x == rtpPackets.Length - 1),
						Timestamp = timestamp
					};
				}
				return rtpPackets;
			}
			catch (Exception ex)
			{
				// Any failure, such as a null result from H264Packet.Packetize, is logged and
				// turned into null.
				Log.Error("Could not packetize H264 frame. First four bytes: " + BitAssistant.GetHexString(encodedFrame, 0, 8), ex);
				return null;
			}
		}

		/// <summary>
		/// Flag indicating whether or not the samples sequence numbering has been violated.
		/// </summary>
		public bool SequenceNumberingViolated
		{
			get;
			private set;
		}

		/// <summary>
		/// Depacketize an RTP packet and return the encoded H264 frame.
		/// </summary>
		/// <param name="packet">The packet.</param>
		/// <returns>A frame of encoded H264 data or null if none was ready to
		/// be depacketized from the accumulator.</returns>
		public override byte[] Depacketize(RTPPacket packet)
		{
			//Add the packet to the current sequence (or not)
			byte[] frame = PacketAccumulator.Add(packet);
			if (frame != null)
			{
				// A key frame resets the violation flag, since decoding can restart from it.
				if (IsKeyFrame(frame))
				{
					SequenceNumberingViolated = false;
				}

				//Make sure we don't have any lost packets.
				int cleared = PacketAccumulator.ClearAged();
				if (cleared > 0)
				{
					Log.ErrorFormat("{0} H264 packet(s) could not be reassembled and were discarded.", new string[] { cleared.ToString() });
				}
			}
			return frame;
		}


		/// <summary>
		/// Checks to see if the encoded frame is a key frame.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <returns>true if a key frame (IDR, SPS, PPS); false otherwise.</returns>
		public static bool IsKeyFrame
			(
				byte[] encodedFrame
			)
		{
			return IsIdr(encodedFrame) || IsPps(encodedFrame) || IsSps(encodedFrame);
		}

		/// <summary>
		/// Checks to see if the encoded frame is an IDR.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <returns>true if an IDR; false otherwise.</returns>
		public static bool IsIdr
			(
				byte[] encodedFrame
			)
		{
			return IsIdr(encodedFrame, 0);
		}

		/// <summary>
		/// Checks to see if the encoded frame is an IDR.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <param name="offset">The offset in the bytearray to check.</param>
		/// <returns>true if an IDR; false otherwise.</returns>
		public static bool IsIdr
			(
				byte[] encodedFrame,
				int offset
			)
		{
			return IsNaluType(H264NaluType.Idr, encodedFrame, offset);
		}

		/// <summary>
		/// Checks to see if the encoded frame is an SPS.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <returns>true if an SPS; false otherwise.</returns>
		public static bool IsSps
			(
				byte[] encodedFrame
			)
		{
			return IsSps(encodedFrame, 0);
		}

		/// <summary>
		/// Checks to see if the encoded frame is an SPS.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <param name="offset">The offset in the bytearray to check.</param>
		/// <returns>true if an SPS; false otherwise.</returns>
		public static bool IsSps
			(
				byte[] encodedFrame,
				int offset
			)
		{
			return IsNaluType(H264NaluType.Sps, encodedFrame, offset);
		}

		/// <summary>
		/// Checks to see if the encoded frame is an PPS.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <returns>true if an PPS; false otherwise.</returns>
		public static bool IsPps
			(
				byte[] encodedFrame
			)
		{
			return IsPps(encodedFrame, 0);
		}

		/// <summary>
		/// Checks to see if the encoded frame is an PPS.
		/// </summary>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <param name="offset">The offset in the bytearray to check.</param>
		/// <returns>true if an PPS; false otherwise.</returns>
		public static bool IsPps
			(
				byte[] encodedFrame,
				int offset
			)
		{
			return IsNaluType(H264NaluType.Pps, encodedFrame, offset);
		}

		/// <summary>
		/// Checks to see if the encoded frame contains the specified NALU type.
		/// </summary>
		/// <param name="naluType">The NALU type.</param>
		/// <param name="encodedFrame">An encoded frame.</param>
		/// <param name="offset">The offset in the bytearray to check.</param>
		/// <returns>true if specified NALU type; false otherwise.</returns>
		public static bool IsNaluType
			(
				byte naluType,
				byte[] encodedFrame,
				int offset
			)
		{
			int startCodeLength = GetStartCodeLength(encodedFrame, offset);
			if (startCodeLength <= 0)
			{
				return false;
			}
			// Only the first nalu after the start code at offset is checked, not every nalu in the
			// frame.
			return (encodedFrame[offset + startCodeLength] & H264Nalu.TypeMask) == naluType;
		}

		/// <summary>
		/// Gets the length of an NALU (at the specified offset).
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="offset">The offset in the bytearray to check.</param>
		/// <returns>The length of the NALU.</returns>
		public static int GetNaluLength
			(
				byte[] encodedFrame,
				int offset
			)
		{
			int startCodeLength = GetStartCodeLength(encodedFrame, offset);
			if (startCodeLength <= 0)
			{
				return -1;
			}
			// Scans byte by byte for the next start code. The returned length includes the leading
			// start code.
			for (int x = offset + startCodeLength; x < encodedFrame.Length; x++)
			{
				if (GetStartCodeLength(encodedFrame, x) > 0)
				{
					return (x - offset);
				}
			}
			// With no later start code, the nalu runs to the end of the buffer.
			return (encodedFrame.Length - offset);
		}

		/// <summary>
		/// Gets the H264 NALU start code.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="offset">The offset in the bytearray to check.</param>
		/// <returns>The start code.</returns>
		public static int GetStartCodeLength
			(
				byte[] encodedFrame,
				int offset
			)
		{
			if (encodedFrame == null)
			{
				return -1;
			}
			// At least four bytes are required even for a three-byte start code, so a nalu header
			// byte follows.
			if (encodedFrame.Length < (offset + 4))
			{
				return -1;
			}
			if (encodedFrame[offset] != 0x00 || encodedFrame[offset + 1] != 0x00)
			{
				return -1;
			}
			// Start codes are 00 00 01, giving 3, or 00 00 00 01, giving 4; anything else gives
			// -1.
			if (encodedFrame[offset + 2] == 0x01)
			{
				return 3;
			}
			if (encodedFrame.Length < (offset + 5))
			{
				return -1;
			}
			if (encodedFrame[offset + 2] != 0x00)
			{
				return -1;
			}
			if (encodedFrame[offset + 3] == 0x01)
			{
				return 4;
			}
			return -1;
		}
	}
}
