/*
 * Two layout directions, Horizontal and Vertical, valued 1 and 2.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum LayoutDirection
	{
		Horizontal = 0x01,
		Vertical = 0x02,
	}
}
