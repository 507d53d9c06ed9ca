namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Packet bytes as the forward error correction code sees them: a full RTP packet for media,
	/// the FEC header and payload for repair packets.
	/// </summary>
	public class FecRawPacket
	{
		/// <summary>
		/// The most bytes a packet can hold, one IP packet.
		/// </summary>
		public const int MaxLength = 1500;

		public FecRawPacket()
		{
			Data = new byte[MaxLength];
		}

		/// <summary>
		/// Gets or sets the bytes; only the first <see cref="Length"/> are in use.
		/// </summary>
		public byte[] Data { get; set; }

		/// <summary>
		/// Gets or sets the number of bytes in use.
		/// </summary>
		public int Length { get; set; }
	}
}
