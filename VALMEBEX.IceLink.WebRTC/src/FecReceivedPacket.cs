namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A packet handed to <see cref="FecContext.Decode"/>: a media packet or a repair packet.
	/// </summary>
	internal class FecReceivedPacket : FecSortablePacket
	{
		/// <summary>
		/// Gets or sets the SSRC of a repair packet, which recovered media packets take.
		/// </summary>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Gets or sets whether this is a repair packet.
		/// </summary>
		public bool IsFec { get; set; }

		public FecRawPacket Raw { get; set; }
	}
}
