/*
 * Collects the packets of one partition and drops any that arrive before a start-of-partition
 * packet, and Reset clears it for the next partition.
 */
using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	public class GoogleDataAccumulator
	{
		private List<GoogleDataPacket> _Packets = new List<GoogleDataPacket>();

		public GoogleDataAccumulator() { }

		public GoogleDataPacket[] Packets { get { return _Packets.ToArray(); } }

		public void Add(GoogleDataPacket packet)
		{
			if (packet.StartOfPartition || _Packets.Count > 0)
			{
				_Packets.Add(packet);
			}
		}

		public void Reset()
		{
			_Packets = new List<GoogleDataPacket>();
		}
	}
}
