/*
 * Gathers one JPEG frame's fragments until Reset; a fragment is dropped unless its offset is zero
 * or a frame is already under way, so collection never starts mid-frame.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class JpegAccumulator
	{
		private List<JpegPacket> _Packets = new List<JpegPacket>();
		public JpegPacket[] Packets { get { return _Packets.ToArray(); } }

		public JpegAccumulator()
		{
		}

		public void Add(JpegPacket packet)
		{
			if (packet.FragmentOffset == 0 || _Packets.Count > 0)
			{
				_Packets.Add(packet);
			}
		}

		public void Reset()
		{
			_Packets = new List<JpegPacket>();
		}
	}
}
