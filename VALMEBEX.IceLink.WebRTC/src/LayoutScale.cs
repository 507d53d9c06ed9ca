/*
 * Three scaling modes, Contain, Cover and Stretch, valued 1 through 3.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum LayoutScale
	{
		Contain = 0x01,
		Cover = 0x02,
		Stretch = 0x03
	}
}
