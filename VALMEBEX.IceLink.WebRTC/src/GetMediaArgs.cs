/*
 * Options for a media request: whether to capture audio and video, optional capture providers,
 * per-peer render provider factories, and success, failure and completion callbacks.
 */
namespace VALMEBEX.IceLink.WebRTC
{
	public class GetMediaArgs : BaseMediaArgs
	{
		/// <summary>
		/// Video defaults to 320x240 at 15 frames per second from the camera, with Contain scaling
		/// for both view and preview.
		/// </summary>
		internal GetMediaArgs()
		{
			VideoWidth = 320;
			VideoHeight = 240;
			VideoFrameRate = 15;
			DefaultVideoScale = LayoutScale.Contain;
			DefaultVideoPreviewScale = LayoutScale.Contain;
			DefaultVideoSource = VideoSource.Camera;
		}

		public GetMediaArgs(bool audio, bool video)
			: this()
		{
			Audio = audio;
			Video = video;
		}

		public AudioCaptureProvider AudioCaptureProvider
		{
			get;
			set;
		}

		public VideoCaptureProvider VideoCaptureProvider
		{
			get;
			set;
		}

		public SingleFunction<CreateAudioRenderProviderArgs, AudioRenderProvider> CreateAudioRenderProvider
		{
			get;
			set;
		}

		public SingleFunction<CreateVideoRenderProviderArgs, VideoRenderProvider> CreateVideoRenderProvider
		{
			get;
			set;
		}

		public SingleAction<GetMediaSuccessArgs> OnSuccess
		{
			get;
			set;
		}

		public SingleAction<GetMediaFailureArgs> OnFailure
		{
			get;
			set;
		}

		public SingleAction<GetMediaCompleteArgs> OnComplete
		{
			get;
			set;
		}
	}
}
