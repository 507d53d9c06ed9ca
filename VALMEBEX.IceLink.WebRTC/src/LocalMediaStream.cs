using System;

using VALMEBEX;
using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A local media stream.
	/// </summary>
	public class LocalMediaStream : MediaStream
	{
		private AudioCaptureProvider _AudioCaptureProvider;
		private VideoCaptureProvider _VideoCaptureProvider;
		private SingleAction<AudioDeviceNumberChangedArgs> RaiseOnAudioDeviceNumberChangedEvent;
		private SingleAction<VideoDeviceNumberChangedArgs> RaiseOnVideoDeviceNumberChangedEvent;
		private Boolean Initialized;

        /// <summary>
        /// Occurs when video preview is muted.
        /// </summary>
		public event SingleAction<LocalMediaStream> OnVideoPreviewMuted;

        /// <summary>
        /// Occurs when video preview is unmuted.
        /// </summary>
		public event SingleAction<LocalMediaStream> OnVideoPreviewUnmuted;

		/// <summary>
		/// Creates a local media stream.
		/// </summary>
		public LocalMediaStream()
		{
			// The delegate is created once and stored so that the same instance can be removed
			// again in the Detach methods.
			RaiseOnAudioDeviceNumberChangedEvent = new SingleAction<AudioDeviceNumberChangedArgs>(RaiseOnAudioDeviceNumberChanged);
			RaiseOnVideoDeviceNumberChangedEvent = new SingleAction<VideoDeviceNumberChangedArgs>(RaiseOnVideoDeviceNumberChanged);
		}

		/// <summary>
		/// Gets or sets the muted video frame.
		/// </summary>
		public VideoBuffer MutedVideoFrame
		{
			// With no video provider, reads return null and writes are silently dropped.
			get
			{
				var captureProvider = VideoCaptureProvider;
				if (captureProvider != null)
				{
					return captureProvider.MutedFrame;
				}
				return null;
			}
			set
			{
				var captureProvider = VideoCaptureProvider;
				if (captureProvider != null)
				{
					captureProvider.MutedFrame = value;
				}
			}
		}

		/// <summary>
		/// Toggles the mute state of the video preview.
		/// </summary>
		/// <returns>Whether the mute state was changed.</returns>
		public Boolean ToggleVideoPreviewMute()
		{
			if (VideoPreviewIsMuted)
			{
				return UnmuteVideoPreview();
			}
			return MuteVideoPreview();
		}

		/// <summary>
		/// Mutes the video preview.
		/// </summary>
		/// <returns>True if the preview was muted, false if the preview was already muted.</returns>
		public Boolean MuteVideoPreview()
		{
			var captureProvider = VideoCaptureProvider;
			// The event fires only when MutePreview reports that the state actually changed.
			if (captureProvider != null && captureProvider.MutePreview())
			{
				var onVideoPreviewMuted = OnVideoPreviewMuted;
				if (onVideoPreviewMuted != null)
				{
					onVideoPreviewMuted(this);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unmutes the video preview.
		/// </summary>
		/// <returns>True if the preview was unmuted, false if the preview was already unmuted.</returns>
		public Boolean UnmuteVideoPreview()
		{
			var captureProvider = VideoCaptureProvider;
			// The event fires only when UnmutePreview reports that the state actually changed.
			if (captureProvider != null && captureProvider.UnmutePreview())
			{
				var onVideoPreviewUnmuted = OnVideoPreviewUnmuted;
				if (onVideoPreviewUnmuted != null)
				{
					onVideoPreviewUnmuted(this);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Gets whether the video preview is muted.
		/// </summary>
		public Boolean VideoPreviewIsMuted
		{
			get
			{
				var captureProvider = VideoCaptureProvider;
				if (captureProvider != null)
				{
					return captureProvider.IsPreviewMuted;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets the audio capture provider for this stream.
		/// </summary>
		public AudioCaptureProvider AudioCaptureProvider
		{
			get
			{
				return _AudioCaptureProvider;
			}
			set
			{
				// The old provider is unsubscribed before the swap so it cannot keep raising this
				// stream's events after it has been replaced. Null is accepted on both sides.
				DetachAudioEvents(_AudioCaptureProvider);
				_AudioCaptureProvider = value;
				AttachAudioEvents(_AudioCaptureProvider);
			}
		}

		/// <summary>
		/// Gets the video capture provider for this stream.
		/// </summary>
		public VideoCaptureProvider VideoCaptureProvider
		{
			get
			{
				return _VideoCaptureProvider;
			}
			set
			{
				// The old provider is unsubscribed before the swap so it cannot keep raising this
				// stream's events after it has been replaced. Null is accepted on both sides.
				DetachVideoEvents(_VideoCaptureProvider);
				_VideoCaptureProvider = value;
				AttachVideoEvents(_VideoCaptureProvider);
			}
		}

		/// <summary>
		/// The audio render provider to use for this stream.
		/// </summary>
		public SingleFunction<CreateAudioRenderProviderArgs, AudioRenderProvider> CreateAudioRenderProvider { get; set; }

		/// <summary>
		/// The video render provider to use for this stream.
		/// </summary>
		public SingleFunction<CreateVideoRenderProviderArgs, VideoRenderProvider> CreateVideoRenderProvider { get; set; }

		/// <summary>
		/// Gets or sets the default video scale to apply when video frames return from render.
		/// </summary>
		public LayoutScale DefaultVideoScale { get; set; }

        /// <summary>
        /// Gets or sets the default preview video scale to apply when video frames return from render.
        /// </summary>
        public LayoutScale DefaultVideoPreviewScale { get; set; }

        /// <summary>
        /// Gets of sets the default video source to use when video frames are rendered.
        /// </summary>
        public VideoSource DefaultVideoSource { get; set; }

		private void AttachAudioEvents(AudioCaptureProvider captureProvider)
		{
			if (captureProvider != null)
			{
				// Removing the handler before adding it keeps this idempotent. Assigning the same
				// provider twice still leaves exactly one subscription.
				captureProvider.OnDeviceNumberChanged -= RaiseOnAudioDeviceNumberChangedEvent;
				captureProvider.OnDeviceNumberChanged += RaiseOnAudioDeviceNumberChangedEvent;
			}
		}

		private void DetachAudioEvents(AudioCaptureProvider captureProvider)
		{
			if (captureProvider != null)
			{
				captureProvider.OnDeviceNumberChanged -= RaiseOnAudioDeviceNumberChangedEvent;
			}
		}

		private void AttachVideoEvents(VideoCaptureProvider captureProvider)
		{
			if (captureProvider != null)
			{
				// Removing the handler before adding it keeps this idempotent. Assigning the same
				// provider twice still leaves exactly one subscription.
				captureProvider.OnDeviceNumberChanged -= RaiseOnVideoDeviceNumberChangedEvent;
				captureProvider.OnDeviceNumberChanged += RaiseOnVideoDeviceNumberChangedEvent;
			}
		}

		private void DetachVideoEvents(VideoCaptureProvider captureProvider)
		{
			if (captureProvider != null)
			{
				captureProvider.OnDeviceNumberChanged -= RaiseOnVideoDeviceNumberChangedEvent;
			}
		}

		/// <summary>
		/// Occurs when audio device number changed.
		/// </summary>
		public event SingleAction<AudioDeviceNumberChangedArgs> OnAudioDeviceNumberChanged;

		/// <summary>
		/// Occurs when video device number changed.
		/// </summary>
		public event SingleAction<VideoDeviceNumberChangedArgs> OnVideoDeviceNumberChanged;

		private void RaiseOnAudioDeviceNumberChanged(AudioDeviceNumberChangedArgs e)
		{
			var onAudioDeviceNumberChanged = OnAudioDeviceNumberChanged;
			if (onAudioDeviceNumberChanged != null)
			{
				onAudioDeviceNumberChanged(e);
			}
		}

		private void RaiseOnVideoDeviceNumberChanged(VideoDeviceNumberChangedArgs e)
		{
			var onVideoDeviceNumberChanged = OnVideoDeviceNumberChanged;
			if (onVideoDeviceNumberChanged != null)
			{
				onVideoDeviceNumberChanged(e);
			}
		}

		/// <summary>
		/// Occurs when audio is paused.
		/// </summary>
		public event SingleAction<LocalMediaStream> OnAudioPaused;

		/// <summary>
		/// Occurs when audio is resumed.
		/// </summary>
		public event SingleAction<LocalMediaStream> OnAudioResumed;

		/// <summary>
		/// Occurs when video is paused.
		/// </summary>
		public event SingleAction<LocalMediaStream> OnVideoPaused;

		/// <summary>
		/// Occurs when video is resumed.
		/// </summary>
		public event SingleAction<LocalMediaStream> OnVideoResumed;

		/// <summary>
		/// Toggles the pause state of audio.
		/// </summary>
		/// <returns>Whether the pause state was changed.</returns>
		public Boolean ToggleAudioPause()
		{
			if (AudioIsPaused)
			{
				return ResumeAudio();
			}
			return PauseAudio();
		}

		/// <summary>
		/// Toggles the pause state of video.
		/// </summary>
		/// <returns>Whether the pause state was changed.</returns>
		public Boolean ToggleVideoPause()
		{
			if (VideoIsPaused)
			{
				return ResumeVideo();
			}
			return PauseVideo();
		}

		/// <summary>
		/// Pauses audio.
		/// </summary>
		/// <returns>True if audio was paused, false if audio was already paused.</returns>
		public Boolean PauseAudio()
		{
			var captureProvider = AudioCaptureProvider;
			// Pause state is taken from IsRunning. Pausing when already paused, or when there is
			// no provider, returns false without raising an event.
			if (captureProvider != null && !AudioIsPaused)
			{
				Boolean success = false;
				try
				{
					// An exception is logged and treated as failure, so callers only ever see true
					// or false and no OnAudioPaused event is raised.
					success = captureProvider.StopInternal();
				}
				catch (Exception ex)
				{
					Log.Error("Could not pause audio.", ex);
				}
				if (success)
				{
					var onAudioPaused = OnAudioPaused;
					if (onAudioPaused != null)
					{
						onAudioPaused(this);
					}
				}
				return success;
			}
			return false;
		}

		/// <summary>
		/// Resumes audio.
		/// </summary>
		/// <returns>True if audio was unpaused, false if audio was already unpaused.</returns>
		public Boolean ResumeAudio()
		{
			var captureProvider = AudioCaptureProvider;
			if (captureProvider != null && AudioIsPaused)
			{
				Boolean success = false;
				try
				{
					// An exception is logged and treated as failure, so no OnAudioResumed event is
					// raised.
					success = captureProvider.StartInternal();
				}
				catch (Exception ex)
				{
					Log.Error("Could not resume audio.", ex);
				}
				if (success)
				{
					var onAudioResumed = OnAudioResumed;
					if (onAudioResumed != null)
					{
						onAudioResumed(this);
					}
				}
				return success;
			}
			return false;
		}

		/// <summary>
		/// Pauses video.
		/// </summary>
		/// <returns>True if video was paused, false if video was already paused.</returns>
		public Boolean PauseVideo()
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider != null && !VideoIsPaused)
			{
				Boolean success = false;
				try
				{
					// An exception is logged and treated as failure, so no OnVideoPaused event is
					// raised.
					success = captureProvider.StopInternal();
				}
				catch (Exception ex)
				{
					Log.Error("Could not pause video.", ex);
				}
				if (success)
				{
					var onVideoPaused = OnVideoPaused;
					if (onVideoPaused != null)
					{
						onVideoPaused(this);
					}
				}
				return success;
			}
			return false;
		}

		/// <summary>
		/// Resumes video.
		/// </summary>
		/// <returns>True if video was unpaused, false if video was already unpaused.</returns>
		public Boolean ResumeVideo()
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider != null && VideoIsPaused)
			{
				Boolean success = false;
				try
				{
					// An exception is logged and treated as failure, so no OnVideoResumed event is
					// raised.
					success = captureProvider.StartInternal();
				}
				catch (Exception ex)
				{
					Log.Error("Could not resume video.", ex);
				}
				if (success)
				{
					var onVideoResumed = OnVideoResumed;
					if (onVideoResumed != null)
					{
						onVideoResumed(this);
					}
				}
				return success;
			}
			return false;
		}

		/// <summary>
		/// Gets whether audio is paused.
		/// </summary>
		public Boolean AudioIsPaused
		{
			get
			{
				var captureProvider = AudioCaptureProvider;
				if (captureProvider != null)
				{
					// A provider that is not running counts as paused. This includes a provider
					// that was never started. With no provider, the stream reports not paused.
					return !captureProvider.IsRunning;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets whether video is paused.
		/// </summary>
		public Boolean VideoIsPaused
		{
			get
			{
				var captureProvider = VideoCaptureProvider;
				if (captureProvider != null)
				{
					// A provider that is not running counts as paused. This includes a provider
					// that was never started. With no provider, the stream reports not paused.
					return !captureProvider.IsRunning;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets or sets the list of targeted peer IDs of the audio buffers transmitted from this stream.
		/// </summary>
		public String[] AudioTargetPeerIds
		{
			// With no audio provider, reads return null and writes are silently dropped.
			get
			{
				var captureProvider = AudioCaptureProvider;
				if (captureProvider != null)
				{
					return captureProvider.TargetPeerIds;
				}
				return null;
			}
			set
			{
				var captureProvider = AudioCaptureProvider;
				if (captureProvider != null)
				{
					captureProvider.TargetPeerIds = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the list of targeted peer IDs of the video buffers transmitted from this stream.
		/// </summary>
		public String[] VideoTargetPeerIds
		{
			get
			{
				var captureProvider = VideoCaptureProvider;
				if (captureProvider != null)
				{
					return captureProvider.TargetPeerIds;
				}
				return null;
			}
			set
			{
				var captureProvider = VideoCaptureProvider;
				if (captureProvider != null)
				{
					captureProvider.TargetPeerIds = value;
				}
			}
		}

        /// <summary>
        /// Initializes the local media stream.
        /// </summary>
        public void Initialize()
        {
            Initialize(null);
        }

		/// <summary>
		/// Initializes the local media stream.
		/// </summary>
		/// <param name="callback">The result.</param>
		public void Initialize(SingleAction<LocalMediaStream> callback)
		{
			// This is only a flag that Start and Stop check. The callback runs synchronously,
			// before this method returns.
			Initialized = true;
			if (callback != null)
			{
				callback(this);
			}
		}

		/// <summary>
		/// Stops the local audio and video devices, if they are currently being used.
		/// </summary>
		public void Stop()
		{
			// Stop also throws if called before Initialize. The start-failure paths catch that.
			if (!Initialized)
			{
				throw new Exception("Local media stream must be initialized using Initialize before calling Stop.");
			}
			End();
			// Setting these through the properties, not the fields, unsubscribes the device-number
			// relays from the old providers before they are dropped.
			this.AudioCaptureProvider = null;
			this.VideoCaptureProvider = null;
			this.CreateAudioRenderProvider = null;
			this.CreateVideoRenderProvider = null;
			// After these are set to null, setting a capture provider would subscribe a null
			// handler. Device-number events from later providers are therefore never relayed, and
			// a Stop-ed instance stays unusable.
			this.RaiseOnAudioDeviceNumberChangedEvent = null;
			this.RaiseOnVideoDeviceNumberChangedEvent = null;
		}

		/// <summary>
		/// Starts using the local audio and/or video devices.
		/// </summary>
		/// <param name="args">The arguments.</param>
		public void Start(LocalStartArgs args)
		{
			if (!Initialized)
			{
				throw new Exception("Local media stream must be initialized using Initialize before calling Start.");
			}
			// Audio is always started first. Video starts only from StartAudioSuccess, so if audio
			// fails, video is never tried. Exactly one of OnSuccess or OnFailure is raised per
			// Start call, and neither is raised if args has no callbacks.
			if (args.Audio)
			{
				StartAudio(args);
			}
			else if (args.Video)
			{
				StartVideo(args);
			}
			else
			{
				//no audio or video...
				RaiseStartSuccess(args);
			}
		}

		/// <summary>
		/// Chains to video so that success is reported only after every requested device has
		/// started.
		/// </summary>
		private void StartAudioSuccess(LocalStartArgs args)
		{
			if (args.Video)
			{
				StartVideo(args);
			}
			else
			{
				RaiseStartSuccess(args);
			}
		}

		/// <summary>
		/// Runs when audio capture could not be started. It calls Stop first, which clears both
		/// capture providers, the render factories and the device-change relays, so this stream
		/// cannot be started again without new providers. Any exception from Stop is swallowed so
		/// that OnFailure is still raised, with the audio cause wrapped as the inner exception.
		/// </summary>
		private void StartAudioFailure(LocalStartArgs args, Exception ex)
		{
			try { Stop(); }
			catch { }
			RaiseStartFailure(args, new Exception(String.Format("Could not access audio device. {0}", ex.Message), ex));
		}

		private void StartVideoSuccess(LocalStartArgs args)
		{
			RaiseStartSuccess(args);
		}

		/// <summary>
		/// Runs when video capture could not be started. This also happens after audio has already
		/// started. Stop ends audio that is already running and clears everything, so a video
		/// failure tears down the whole stream, not just video.
		/// </summary>
		private void StartVideoFailure(LocalStartArgs args, Exception ex)
		{
			try { Stop(); }
			catch { }
			RaiseStartFailure(args, new Exception(String.Format("Could not access video device. {0}", ex.Message), ex));
		}

		private void StartAudio(LocalStartArgs args)
		{
			try
			{
				// This throws NullReferenceException if no AudioCaptureProvider was assigned. The
				// catch below turns that into a start failure.
				this.AudioCaptureProvider.InitializeInternal(
					new AudioCaptureInitializeArgs()
					{
						LocalStream = this,
						Video = args.Video,
						VideoDeviceNumber = args.VideoDeviceNumber,
						VideoWidth = args.VideoWidth,
						VideoHeight = args.VideoHeight,
                        VideoFrameRate = args.VideoFrameRate,
						DeviceNumber = args.AudioDeviceNumber,
						ClockRate = AudioCodec.CaptureClockRate,
						Channels = AudioCodec.CaptureChannels
					}
				);
				// The track is added before capture starts. If StartInternal returns false, the
				// track has already been added when failure is reported.
				AddAudioTrack(MediaStreamTrack.FromAudioCapture(this.AudioCaptureProvider, true));

				if (this.AudioCaptureProvider.StartInternal())
				{
					StartAudioSuccess(args);
				}
				else
				{
					StartAudioFailure(args, new Exception("Audio device is unavailable."));
				}
			}
			catch (Exception ex)
			{
				StartAudioFailure(args, ex);
			}
		}

		private void StartVideo(LocalStartArgs args)
		{
			try
			{
				// This throws NullReferenceException if no VideoCaptureProvider was assigned. The
				// catch below turns that into a start failure.
				this.VideoCaptureProvider.InitializeInternal(
					new VideoCaptureInitializeArgs()
					{
						LocalStream = this,
						Audio = args.Audio,
						AudioDeviceNumber = args.AudioDeviceNumber,
						DeviceNumber = args.VideoDeviceNumber,
						Width = args.VideoWidth,
						Height = args.VideoHeight,
						FrameRate = args.VideoFrameRate,
						ClockRate = VideoCodec.CaptureClockRate
					}
				);
				AddVideoTrack(MediaStreamTrack.FromVideoCapture(this.VideoCaptureProvider, true));

				if (this.VideoCaptureProvider.StartInternal())
				{
					StartVideoSuccess(args);
				}
				else
				{
					StartVideoFailure(args, new Exception("Video device is unavailable."));
				}
			}
			catch (Exception ex)
			{
				StartVideoFailure(args, ex);
			}
		}

		private void RaiseStartSuccess(LocalStartArgs args)
		{
			var onSuccess = args.OnSuccess;
			if (onSuccess != null)
			{
				onSuccess(new LocalStartSuccessArgs()
				{
					Audio = args.Audio,
					AudioDeviceNumber = args.AudioDeviceNumber,
					Video = args.Video,
					VideoDeviceNumber = args.VideoDeviceNumber,
					VideoWidth = args.VideoWidth,
					VideoHeight = args.VideoHeight,
                    VideoFrameRate = args.VideoFrameRate,
					LocalStream = this
				});
			}
		}

		private void RaiseStartFailure(LocalStartArgs args, Exception exception)
		{
			var onFailure = args.OnFailure;
			if (onFailure != null)
			{
				onFailure(new LocalStartFailureArgs()
				{
					Audio = args.Audio,
					AudioDeviceNumber = args.AudioDeviceNumber,
					Video = args.Video,
					VideoDeviceNumber = args.VideoDeviceNumber,
					VideoWidth = args.VideoWidth,
					VideoHeight = args.VideoHeight,
                    VideoFrameRate = args.VideoFrameRate,
					LocalStream = this,
					Exception = exception
				});
			}
		}

		/// <summary>
		/// Gets the device names for the audio capture device.
		/// </summary>
		public String[] GetAudioDeviceNames()
		{
			var captureProvider = AudioCaptureProvider;
			if (captureProvider == null)
			{
				return new String[] { };
			}
			return captureProvider.GetDeviceNames();
		}

		/// <summary>
		/// Gets the device names for the video capture device.
		/// </summary>
		public String[] GetVideoDeviceNames()
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider == null)
			{
				return new String[] { };
			}
			return captureProvider.GetDeviceNames();
		}

		/// <summary>
		/// Gets the device number for the audio capture device.
		/// </summary>
		public Int32 GetAudioDeviceNumber()
		{
			var captureProvider = AudioCaptureProvider;
			if (captureProvider == null)
			{
				// 0 is returned when there is no provider. That cannot be told apart from device
				// 0.
				return 0;
			}
			return captureProvider.DeviceNumber;
		}

		/// <summary>
		/// Sets the device number for the audio capture device.
		/// </summary>
		public void SetAudioDeviceNumber(Int32 audioDeviceNumber)
		{
			var captureProvider = AudioCaptureProvider;
			if (captureProvider != null)
			{
				captureProvider.SwitchToDeviceNumber(audioDeviceNumber);
			}
		}

		/// <summary>
		/// Gets the device number for the video capture device.
		/// </summary>
		public Int32 GetVideoDeviceNumber()
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider == null)
			{
				return 0;
			}
			return captureProvider.DeviceNumber;
		}

        /// <summary>
        /// Sets the device number for the video capture device.
        /// </summary>
        public void SetVideoDeviceNumber(Int32 videoDeviceNumber)
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider != null)
			{
				captureProvider.SwitchToDeviceNumber(videoDeviceNumber);
			}
		}

		/// <summary>
		/// Gets the device number for the front video capture device, if available.
		/// </summary>
		public Int32 GetFrontVideoDeviceNumber()
		{
			// 0 is returned when there is no provider.
			var captureProvider = VideoCaptureProvider;
			if (captureProvider == null)
			{
				return 0;
			}
			return captureProvider.GetFrontDeviceNumber();
		}

		/// <summary>
		/// Gets the device number for the rear video capture device, if available.
		/// </summary>
		public Int32 GetRearVideoDeviceNumber()
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider == null)
			{
				return 0;
			}
			return captureProvider.GetRearDeviceNumber();
		}

		/// <summary>
		/// Uses the next audio device in the list of available audio devices.
		/// </summary>
		public void UseNextAudioDevice()
		{
			String[] deviceNames = GetAudioDeviceNames();
			if (deviceNames != null)
			{
				Int32 deviceCount = deviceNames.Length;
				// The selection wraps around. For example, with 3 devices and current number 2,
				// the next number is 3, which resets to 0. With no devices the count is 0, so
				// device 0 is still requested.
				Int32 nextDeviceNumber = GetAudioDeviceNumber() + 1;
				if (nextDeviceNumber >= deviceCount)
				{
					nextDeviceNumber = 0;
				}
				SetAudioDeviceNumber(nextDeviceNumber);
			}
		}

		/// <summary>
		/// Uses the next video device in the list of available video devices.
		/// </summary>
		public void UseNextVideoDevice()
		{
			String[] deviceNames = GetVideoDeviceNames();
			if (deviceNames != null)
			{
				Int32 deviceCount = deviceNames.Length;
				// The selection wraps around. For example, with 2 cameras and current number 1,
				// the next number is 2, which resets to 0. An empty list still requests device 0.
				Int32 nextDeviceNumber = GetVideoDeviceNumber() + 1;
				if (nextDeviceNumber >= deviceCount)
				{
					nextDeviceNumber = 0;
				}
				SetVideoDeviceNumber(nextDeviceNumber);
			}
		}

        /// <summary>
        /// Uses the front video device.
        /// </summary>
        public void UseFrontVideoDevice()
		{
			SetVideoDeviceNumber(GetFrontVideoDeviceNumber());
		}

		/// <summary>
		/// Uses the rear video device.
		/// </summary>
		public void UseRearVideoDevice()
		{
			SetVideoDeviceNumber(GetRearVideoDeviceNumber());
		}

		/// <summary>
		/// Requests a video resolution at the specified width and height.
		/// </summary>
		/// <param name="videoWidth">The width of the requested resolution.</param>
		/// <param name="videoHeight">The height of the requested resolution.</param>
		public void SetVideoParameters(Int32 videoWidth, Int32 videoHeight)
		{
			// A frame rate of 0 is passed through to SwitchParameters as-is.
			SetVideoParameters(videoWidth, videoHeight, 0);
		}

        /// <summary>
        /// Requests a video resolution at the specified width, height, and frame rate.
        /// </summary>
        /// <param name="videoWidth">The width of the requested resolution.</param>
        /// <param name="videoHeight">The height of the requested resolution.</param>
        /// <param name="videoFrameRate">The frame rate of the requested resolution.</param>
		public void SetVideoParameters(Int32 videoWidth, Int32 videoHeight, Int32 videoFrameRate)
		{
			var captureProvider = VideoCaptureProvider;
			if (captureProvider != null)
			{
				captureProvider.SwitchParameters(videoWidth, videoHeight, videoFrameRate);
			}
		}
	}
}
