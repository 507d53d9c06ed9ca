/*
 * Declares an empty abstract base for context menus that derives from Dynamic.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public abstract class BaseContextMenu : Dynamic
	{
		protected BaseContextMenu() { }
	}
}
