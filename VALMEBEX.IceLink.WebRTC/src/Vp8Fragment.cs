/*
 * Holds one VP8 fragment: its payload, RTP sequence number, and whether it starts a partition or
 * carries the marker.
 */
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	public class Vp8Fragment
	{
		public Byte[] Data { get; set; }
		public Int64 SequenceNumber { get; set; }
		public Boolean First { get; set; }
		public Boolean Last { get; set; }

		public Vp8Fragment()
		{
		}
	}
}
