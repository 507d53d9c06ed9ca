/*
 * Arguments for the completion callback, adding nothing to the base arguments.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public class GetMediaCompleteArgs : BaseMediaArgs
	{
		public GetMediaCompleteArgs()
		{
			// DO NOTHING.
		}
	}
}
