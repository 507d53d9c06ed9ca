namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A media packet that a repair packet protects; Raw stays null while it is missing.
	/// </summary>
	internal class FecProtectedPacket : FecSortablePacket
	{
		public FecRawPacket Raw { get; set; }
	}
}
