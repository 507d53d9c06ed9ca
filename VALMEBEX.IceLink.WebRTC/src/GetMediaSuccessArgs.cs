/*
 * Arguments for the success callback: the local stream, its video control and device labels, set
 * only within this assembly.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public class GetMediaSuccessArgs : BaseMediaArgs
	{
		public GetMediaSuccessArgs()
		{
			// DO NOTHING.
		}

		public LocalMediaStream LocalStream
		{
			get;
			internal set;
		}

		public object LocalVideoControl
		{
			get;
			internal set;
		}

		public string AudioDeviceLabel
		{
			get;
			internal set;
		}

		public string VideoDeviceLabel
		{
			get;
			internal set;
		}
	}
}
