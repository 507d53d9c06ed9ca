namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Sender report (SR) packet.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.4.1">RFC 3550 Section 6.4.1</a> for more information.
	/// </remarks>
	public class RTCPSrPacket : RTCPReportPacket
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPSrPacket()
		{
		}

		/// <summary>
		/// Get or set the 64-bit NTP timestamp.
		/// </summary>
		public long NTPTimestamp { get; set; }

		/// <summary>
		/// Get or set the RTP timestamp that matches the NTP timestamp.
		/// </summary>
		public long RTPTimestamp { get; set; }

		/// <summary>
		/// Get or set the sender's packet count.
		/// </summary>
		public long PacketCount { get; set; }

		/// <summary>
		/// Get or set the sender's octet count.
		/// </summary>
		public long OctetCount { get; set; }

		/// <summary>
		/// Deserialize.
		/// </summary>
		protected internal override void Deserialize()
		{
			// Layout: SSRC at 0-3, NTP timestamp at 4-11, RTP timestamp at 12-15, packet count at
			// 16-19, octet count at 20-23, report blocks from 24.
			SynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(base.Payload, 0);
			NTPTimestamp = BitAssistant.ToLongNetwork(base.Payload, 4);
			RTPTimestamp = BitAssistant.ToLongFromIntegerNetwork(base.Payload, 12);
			PacketCount = BitAssistant.ToLongFromIntegerNetwork(base.Payload, 16);
			OctetCount = BitAssistant.ToLongFromIntegerNetwork(base.Payload, 20);
			ReportBlocks = RTCPReportBlock.ParseBytes(base.Payload, 24, base.FirstByte);
		}

		/// <summary>
		/// Serialize.
		/// </summary>
		protected internal override void Serialize()
		{
			ByteCollection bytes = new ByteCollection();
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(SynchronizationSource));
			bytes.AddRange(BitAssistant.GetLongBytesNetwork(NTPTimestamp));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(RTPTimestamp));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(PacketCount));
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(OctetCount));
			base.FirstByte = RTCPReportBlock.GetBytes(ReportBlocks, bytes);
			base.Payload = bytes.ToArray();
		}
	}
}
