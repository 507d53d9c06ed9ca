/*
 * Three track states; Live is 0x0A while Muted and Ended are 1 and 2.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public enum MediaStreamTrackState
	{
		Live = 0x0A,
		Muted = 0x01,
		Ended = 0x02
	}
}
