/*
 * Four layout modes, two floating variants plus Block and Inline, valued 1 to 4.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum LayoutMode
	{
		FloatLocal = 0x01,
		FloatRemote = 0x02,
		Block = 0x03,
		Inline = 0x04
	}
}
