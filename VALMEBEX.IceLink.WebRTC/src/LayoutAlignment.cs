/*
 * Nine alignment positions, numbered 1 to 9 in row order from top-left.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum LayoutAlignment
	{
		TopLeft = 0x01,
		Top = 0x02,
		TopRight = 0x03,
		Left = 0x04,
		Center = 0x05,
		Right = 0x06,
		BottomLeft = 0x07,
		Bottom = 0x08,
		BottomRight = 0x09,
	}
}
