/*
 * Hosts one receive stream and hands out any number of send streams tied to it. The receive stream
 * has null capture providers and always gets the same two shared render providers.
 * GetSendMediaStream creates new outgoing capture providers and registers them with those shared
 * render providers. A registered provider is unregistered through its OnDisconnected handler.
 */
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
	public class Distributor
	{
		private bool _Audio = false;
		private bool _Video = false;
		private LocalMediaStream _ReceiveMediaStream;

		/// <summary>
		/// These single instances are returned every time the receive stream asks for a render
		/// provider, so all outgoing capture providers are registered with the same objects.
		/// </summary>
		private IncomingAudioRenderProvider ReceiveAudioRenderProvider = new IncomingAudioRenderProvider();
		private IncomingVideoRenderProvider ReceiveVideoRenderProvider = new IncomingVideoRenderProvider();

		public Distributor(bool audio, bool video)
		{
			_Audio = audio;
			_Video = video;
			// Holds whatever DistributorMedia returns, which is null unless the success callback
			// has run by the time GetMedia returns.
			_ReceiveMediaStream = CreateReceiveMediaStream();
		}

		public bool Audio { get { return _Audio; } }
		public bool Video { get { return _Video; } }
		public LocalMediaStream ReceiveMediaStream { get { return _ReceiveMediaStream; } }

		private LocalMediaStream CreateReceiveMediaStream()
		{
			// With null capture providers this stream sources no local media, so only its render
			// providers matter.
			LocalMediaStream m = new DistributorMedia().GetMedia(
				new GetMediaArgs(false, false) //audio and video are off and local media is dummy
				{
					AudioCaptureProvider = new NullAudioCaptureProvider(),
					VideoCaptureProvider = new NullVideoCaptureProvider(),
					CreateAudioRenderProvider = CreateReceiveAudioRenderProvider,
					CreateVideoRenderProvider = CreateReceiveVideoRenderProvider,
					OnFailure = GetReceiveMediaStreamFailure
				});
			return m;
		}

		private AudioRenderProvider CreateReceiveAudioRenderProvider(CreateAudioRenderProviderArgs e)
		{
			return ReceiveAudioRenderProvider;
		}

		private VideoRenderProvider CreateReceiveVideoRenderProvider(CreateVideoRenderProviderArgs e)
		{
			return ReceiveVideoRenderProvider;
		}

		private void GetReceiveMediaStreamFailure(GetMediaFailureArgs e)
		{
			Log.Error("Could not get receive media for distributor.");
		}

		public LocalMediaStream GetSendMediaStream()
		{
			OutgoingAudioCaptureProvider audioCaptureProvider = new OutgoingAudioCaptureProvider();
			OutgoingVideoCaptureProvider videoCaptureProvider = new OutgoingVideoCaptureProvider();

			// Both outgoing providers are always created, but each is registered and watched for
			// disconnection only when its media kind is enabled.
			if (this.Audio)
			{
				ReceiveAudioRenderProvider.AddOutgoingCaptureProvider(audioCaptureProvider);
				// Removing the handler before adding it keeps at most one subscription per
				// provider.
				audioCaptureProvider.OnDisconnected -= OnSendAudioCaptureProviderDisconnected;
				audioCaptureProvider.OnDisconnected += OnSendAudioCaptureProviderDisconnected;
			}
			if (this.Video)
			{
				ReceiveVideoRenderProvider.AddOutgoingCaptureProvider(videoCaptureProvider);
				videoCaptureProvider.OnDisconnected -= OnSendVideoCaptureProviderDisconnected;
				videoCaptureProvider.OnDisconnected += OnSendVideoCaptureProviderDisconnected;
			}
			// Each send stream gets its own DistributorMedia and null render providers, so nothing
			// is rendered locally for outgoing media.
			return new DistributorMedia().GetMedia(new GetMediaArgs(this.Audio, this.Video)
			{
				AudioCaptureProvider = audioCaptureProvider,
				VideoCaptureProvider = videoCaptureProvider,
				CreateAudioRenderProvider = CreateSendAudioRenderProvider,
				CreateVideoRenderProvider = CreateSendVideoRenderProvider,
				OnFailure = GetSendMediaStreamFailure
			});
		}

		private void OnSendAudioCaptureProviderDisconnected(AudioCaptureDisconnectedArgs e)
		{
			// The cast relies on this handler being attached only to providers created in
			// GetSendMediaStream.
			OutgoingAudioCaptureProvider provider = (OutgoingAudioCaptureProvider)e.CaptureProvider;
			ReceiveAudioRenderProvider.RemoveOutgoingCaptureProvider(provider);
		}

		private void OnSendVideoCaptureProviderDisconnected(VideoCaptureDisconnectedArgs e)
		{
			OutgoingVideoCaptureProvider provider = (OutgoingVideoCaptureProvider)e.CaptureProvider;
			ReceiveVideoRenderProvider.RemoveOutgoingCaptureProvider(provider);
		}

		private AudioRenderProvider CreateSendAudioRenderProvider(CreateAudioRenderProviderArgs e)
		{
			return new NullAudioRenderProvider();
		}

		private VideoRenderProvider CreateSendVideoRenderProvider(CreateVideoRenderProviderArgs e)
		{
			return new NullVideoRenderProvider();
		}

		private void GetSendMediaStreamFailure(GetMediaFailureArgs e)
		{
			Log.Error("Could not get send media for distributor.");
		}
	}
}
