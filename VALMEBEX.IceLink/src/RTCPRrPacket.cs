namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Receiver report (RR) packet.
	/// </summary>
	/// <remarks>
	/// See <a href="https://tools.ietf.org/html/rfc3550#section-6.4.2">RFC 3550 Section 6.4.2</a> for more information.
	/// </remarks>
	public class RTCPRrPacket : RTCPReportPacket
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public RTCPRrPacket()
		{
		}

		/// <summary>
		/// Deserialize.
		/// </summary>
		protected internal override void Deserialize()
		{
			// Layout: SSRC at 0-3, report blocks from 4.
			SynchronizationSource = BitAssistant.ToLongFromIntegerNetwork(base.Payload, 0);
			ReportBlocks = RTCPReportBlock.ParseBytes(base.Payload, 4, base.FirstByte);
		}

		/// <summary>
		/// Serialize.
		/// </summary>
		protected internal override void Serialize()
		{
			ByteCollection bytes = new ByteCollection();
			bytes.AddRange(BitAssistant.GetIntegerBytesFromLongNetwork(SynchronizationSource));
			base.FirstByte = RTCPReportBlock.GetBytes(ReportBlocks, bytes);
			base.Payload = bytes.ToArray();
		}
	}
}
