/*
 * Two track kinds, Audio and Video, valued 1 and 2.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum MediaStreamTrackKind
	{
		Audio = 0x01,
		Video = 0x02
	}
}
