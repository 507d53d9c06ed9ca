/*
 * Four corner origins, valued 1 to 4 clockwise from top-left.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum LayoutOrigin
	{
		TopLeft = 0x01,
		TopRight = 0x02,
		BottomRight = 0x03,
		BottomLeft = 0x04
	}
}
