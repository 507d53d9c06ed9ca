/*
 * Wraps UserMedia.GetMedia and returns the local stream recorded by its success callback, or null
 * if that callback has not run by the time GetMedia returns.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	internal class DistributorMedia
	{
		LocalMediaStream _Media;

		public DistributorMedia() { }

		public LocalMediaStream GetMedia(GetMediaArgs getMediaArgs)
		{
			getMediaArgs.OnSuccess = GetMediaSuccess;
			UserMedia.GetMedia(getMediaArgs);
			return _Media;
		}

		private void GetMediaSuccess(GetMediaSuccessArgs e)
		{
			_Media = e.LocalStream;
		}
	}
}
