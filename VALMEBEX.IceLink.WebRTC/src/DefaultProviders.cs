using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// The providers used when GetMediaArgs leaves them unset. This build is the desktop one
	/// (Windows Forms): video is captured from the screen and rendered in a PictureBox; there is
	/// no desktop audio device provider, so audio capture and playback have no default.
	/// </summary>
	public static class DefaultProviders
	{
		/// <summary>
		/// Gets whether this platform is a mobile one (false on the desktop).
		/// </summary>
		public static bool IsMobile()
		{
			return false;
		}

		/// <summary>
		/// Gets the default audio capture provider: none on the desktop.
		/// </summary>
		public static AudioCaptureProvider GetAudioCaptureProvider()
		{
			return null;
		}

		/// <summary>
		/// Gets the default video capture provider: the screen, previewed with the given scale.
		/// </summary>
		public static VideoCaptureProvider GetVideoCaptureProvider(LayoutScale previewScale)
		{
			return new ScreenCaptureProvider(previewScale);
		}

		/// <summary>
		/// Gets the default audio render provider factory: none on the desktop.
		/// </summary>
		public static SingleFunction<CreateAudioRenderProviderArgs, AudioRenderProvider> GetCreateAudioRenderProvider()
		{
			return null;
		}

		/// <summary>
		/// Gets the default video render provider factory: a PictureBox per remote peer.
		/// </summary>
		public static SingleFunction<CreateVideoRenderProviderArgs, VideoRenderProvider> GetCreateVideoRenderProvider(LayoutScale scale)
		{
			return (e) => new PictureBoxVideoRenderProvider(scale);
		}
	}
}
