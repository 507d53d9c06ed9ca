using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Handles H264. or H265 depayload logic and accumulation.
	/// </summary>
	public class H264Accumulator
	{
		/// <summary>
		/// Keyed by the RTP timestamp, which all packets of one frame share.
		/// </summary>
		private Dictionary<string, H264Frame> H264FrameMap = new Dictionary<string, H264Frame>();

		/// <summary>
		/// Default constructor.
		/// </summary>
		public H264Accumulator()
		{
			// empty
		}

		/// <summary>
		/// Clears aged H.264 frames from the cache.
		/// </summary>
		public int ClearAged()
		{
			// Keys are copied first because removing while enumerating the dictionary throws.
			var keys = new List<string>();
			foreach (string key in H264FrameMap.Keys)
			{
				keys.Add(key);
			}

			int aged = 0;
			foreach (string key in keys)
			{
				var frame = H264FrameMap[key];
				frame.IncreaseAge();
				// A frame is dropped after MaxAge calls to ClearAged without completing.
				if (frame.IsAged)
				{
					H264FrameMap.Remove(key);
					aged++;
				}
			}
			return aged;
		}

		/// <summary>
		/// Adds an RTP packet to the accumulator.
		/// </summary>
		/// <param name="rtpPacket">The RTP packet to add.</param>
		/// <returns>The full H.264 NALU, or null if it is incomplete.</returns>
		public byte[] Add(RTPPacket rtpPacket)
		{
			H264Packet h264Packet = ExtractH264(rtpPacket);

			var key = rtpPacket.Timestamp.ToString();
			H264Frame frame = null;
			if (H264FrameMap.TryGetValue(key, out frame))
			{
				frame.Add(h264Packet);

				// full packet complete
				if (frame.IsComplete)
				{
					H264FrameMap.Remove(key);
					return frame.Assemble();
				}
			}
			else
			{
				// single packet complete
				if (h264Packet.Last)
				{
					return new H264Frame(h264Packet).Assemble();
				}
				else
				{
					H264FrameMap[key] = new H264Frame(h264Packet);
				}
			}

			return null;
		}

		private H264Packet ExtractH264(RTPPacket rtpPacket)
		{
			H264Packet h264Packet = H264Packet.ParseBytes(rtpPacket.Payload);
			h264Packet.Last = rtpPacket.Marker;
			h264Packet.SequenceNumber = rtpPacket.SequenceNumber;
			return h264Packet;
		}
	}
}
