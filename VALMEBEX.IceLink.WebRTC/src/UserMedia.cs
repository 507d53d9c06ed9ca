/*
 * Resolves capture and render providers for a media request, builds a LocalMediaStream from them
 * and starts it, reporting the outcome through callbacks on the request. GetMedia fills unset
 * providers from DefaultProviders, stores the request on the stream under a fixed dynamic-value
 * key, and calls Initialize. The initialize callback reads the request back and calls Start. The
 * start success or failure handler then raises OnSuccess or OnFailure, then OnComplete, and
 * removes the stored request. GetMediaAsync wraps the same flow in a Task by replacing the
 * request's callbacks.
 */
using System;
using System.Threading.Tasks;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a user media.
	/// </summary>
	public class UserMedia
	{
		/// <summary>
		/// Key under which the request rides on the stream between asynchronous steps; every
		/// handler reads it back with GetDynamicValue, and both terminal handlers remove it.
		/// </summary>
		private static string GetMediaArgsKey = "fm.icelink.webrtc.usermedia.getmediaargs";

		/// <summary>
		/// Initializes a new instance of the <see cref="UserMedia"/> class.
		/// </summary>
		public UserMedia()
		{
		}

		/// <summary>
		/// Gets the audio device names for the default audio capturer.
		/// </summary>
		public static string[] GetAudioDeviceNames()
		{
			// Whatever default the platform supplies is passed through; a null default yields an
			// empty array rather than an exception.
			return GetAudioDeviceNames(DefaultProviders.GetAudioCaptureProvider());
		}

		/// <summary>
		/// Gets the audio devices names for the specified audio capturer.
		/// </summary>
		/// <param name="audioCaptureProvider">The audio capturer.</param>
		/// <returns>The device names.</returns>
		public static string[] GetAudioDeviceNames(AudioCaptureProvider audioCaptureProvider)
		{
			if (audioCaptureProvider == null)
			{
				return Array.Empty<string>();
			}
			return audioCaptureProvider.GetDeviceNames();
		}

		/// <summary>
		/// Gets the video device names for the default video capturer.
		/// </summary>
		public static string[] GetVideoDeviceNames()
		{
			return GetVideoDeviceNames(DefaultProviders.GetVideoCaptureProvider(LayoutScale.Contain));
		}

		/// <summary>
		/// Gets the video devices names for the specified video capturer.
		/// </summary>
		/// <param name="videoCaptureProvider">The video capturer.</param>
		/// <returns>The device names.</returns>
		public static string[] GetVideoDeviceNames(VideoCaptureProvider videoCaptureProvider)
		{
			if (videoCaptureProvider == null)
			{
				return Array.Empty<string>();
			}
			return videoCaptureProvider.GetDeviceNames();
		}

		/// <summary>
		/// Gets media.
		/// </summary>
		/// <param name="getMediaArgs">The arguments.</param>
		public static void GetMedia(GetMediaArgs getMediaArgs)
		{
			if (getMediaArgs == null)
			{
				throw new Exception("getMediaArgs cannot be null.");
			}

			// Audio requires a capture provider: a caller-supplied one wins, otherwise the
			// platform default is tried, and the call throws only if both are null.
			if (getMediaArgs.Audio)
			{
				if (getMediaArgs.AudioCaptureProvider == null)
				{
					getMediaArgs.AudioCaptureProvider = DefaultProviders.GetAudioCaptureProvider();
				}
				if (getMediaArgs.AudioCaptureProvider == null)
				{
					throw new Exception("AudioCaptureProvider must be set to capture audio media (no default exists for this platform).");
				}
			}

			// The render-provider factory is filled in regardless of the Audio flag.
			if (getMediaArgs.CreateAudioRenderProvider == null)
			{
				getMediaArgs.CreateAudioRenderProvider = DefaultProviders.GetCreateAudioRenderProvider();
			}

			// Same resolution as audio, with the default capture provider built using the
			// request's DefaultVideoPreviewScale.
			if (getMediaArgs.Video)
			{
				if (getMediaArgs.VideoCaptureProvider == null)
				{
					getMediaArgs.VideoCaptureProvider = DefaultProviders.GetVideoCaptureProvider(getMediaArgs.DefaultVideoPreviewScale);
				}
				if (getMediaArgs.VideoCaptureProvider == null)
				{
					throw new Exception("VideoCaptureProvider must be set to capture video media (no default exists for this platform).");
				}
			}

			// Like the audio factory, resolved regardless of the Video flag, but using
			// DefaultVideoScale rather than the preview scale.
			if (getMediaArgs.CreateVideoRenderProvider == null)
			{
				getMediaArgs.CreateVideoRenderProvider = DefaultProviders.GetCreateVideoRenderProvider(getMediaArgs.DefaultVideoScale);
			}

			LocalMediaStream localStream = new LocalMediaStream()
			{
				AudioCaptureProvider = getMediaArgs.AudioCaptureProvider,
				VideoCaptureProvider = getMediaArgs.VideoCaptureProvider,
				CreateAudioRenderProvider = getMediaArgs.CreateAudioRenderProvider,
				CreateVideoRenderProvider = getMediaArgs.CreateVideoRenderProvider,
				DefaultVideoScale = getMediaArgs.DefaultVideoScale,
				DefaultVideoPreviewScale = getMediaArgs.DefaultVideoPreviewScale,
				DefaultVideoSource = getMediaArgs.DefaultVideoSource
			};
			// Must precede Initialize, since the callback receives only the stream and could run
			// before Initialize returns; it would then find no request.
			localStream.SetDynamicValue(GetMediaArgsKey, getMediaArgs);
			localStream.Initialize(OnLocalStreamInitialize);
		}

		private static void OnLocalStreamInitialize(LocalMediaStream localStream)
		{
			// The as cast yields null if the key is missing, and the property reads below would
			// then throw.
			GetMediaArgs getMediaArgs = localStream.GetDynamicValue(GetMediaArgsKey) as GetMediaArgs;

			// Device numbers, frame size and rate, and scale and source choices are copied from
			// the request; the two handlers below finish the operation.
			localStream.Start(new LocalStartArgs()
			{
				Audio = getMediaArgs.Audio,
				AudioDeviceNumber = getMediaArgs.AudioDeviceNumber,
				Video = getMediaArgs.Video,
				VideoDeviceNumber = getMediaArgs.VideoDeviceNumber,
				VideoFrameRate = getMediaArgs.VideoFrameRate,
				VideoHeight = getMediaArgs.VideoHeight,
				VideoWidth = getMediaArgs.VideoWidth,
				DefaultVideoScale = getMediaArgs.DefaultVideoScale,
				DefaultVideoPreviewScale = getMediaArgs.DefaultVideoPreviewScale,
				DefaultVideoSource = getMediaArgs.DefaultVideoSource,
				OnSuccess = LocalStreamStartSuccess,
				OnFailure = LocalStreamStartFailure
			});
		}

		/// <summary>
		/// Success path: OnSuccess fires before OnComplete, and the stored request is removed only
		/// after both callbacks return.
		/// </summary>
		private static void LocalStreamStartSuccess(LocalStartSuccessArgs e)
		{
			GetMediaArgs getMediaArgs = e.LocalStream.GetDynamicValue(GetMediaArgsKey) as GetMediaArgs;
			RaiseGetMediaSuccess(getMediaArgs, e.LocalStream);
			RaiseGetMediaComplete(getMediaArgs);
			e.LocalStream.UnsetDynamicValue(GetMediaArgsKey);
		}

		/// <summary>
		/// Failure path mirrors success: OnFailure with the start exception, then OnComplete, then
		/// the key is cleared.
		/// </summary>
		private static void LocalStreamStartFailure(LocalStartFailureArgs e)
		{
			GetMediaArgs getMediaArgs = e.LocalStream.GetDynamicValue(GetMediaArgsKey) as GetMediaArgs;
			RaiseGetMediaFailure(getMediaArgs, e.Exception);
			RaiseGetMediaComplete(getMediaArgs);
			e.LocalStream.UnsetDynamicValue(GetMediaArgsKey);
		}

		/// <summary>
		/// Builds the success payload only when a handler is set. The preview control and device
		/// labels are each null when the matching capture provider is null; for example, an
		/// audio-only request whose video provider stayed null gives a null LocalVideoControl and
		/// VideoDeviceLabel.
		/// </summary>
		private static void RaiseGetMediaSuccess(GetMediaArgs getMediaArgs, LocalMediaStream localStream)
		{
			if (getMediaArgs.OnSuccess != null)
			{
				AudioCaptureProvider audioCaptureProvider = localStream.AudioCaptureProvider;
				VideoCaptureProvider videoCaptureProvider = localStream.VideoCaptureProvider;
				getMediaArgs.OnSuccess(new GetMediaSuccessArgs()
				{
					DynamicProperties = getMediaArgs.DynamicProperties,
					Audio = getMediaArgs.Audio,
					AudioDeviceNumber = getMediaArgs.AudioDeviceNumber,
					Video = getMediaArgs.Video,
					VideoDeviceNumber = getMediaArgs.VideoDeviceNumber,
					VideoFrameRate = getMediaArgs.VideoFrameRate,
					VideoHeight = getMediaArgs.VideoHeight,
					VideoWidth = getMediaArgs.VideoWidth,
					LocalStream = localStream,
					LocalVideoControl = videoCaptureProvider == null ? null : videoCaptureProvider.GetPreviewControl(),
					AudioDeviceLabel = audioCaptureProvider == null ? null : audioCaptureProvider.GetLabel(),
					VideoDeviceLabel = videoCaptureProvider == null ? null : videoCaptureProvider.GetLabel()
				});
			}
		}

		/// <summary>
		/// Carries the request's settings plus the start exception; no stream, control or labels
		/// are included.
		/// </summary>
		private static void RaiseGetMediaFailure(GetMediaArgs getMediaArgs, Exception exception)
		{
			if (getMediaArgs.OnFailure != null)
			{
				getMediaArgs.OnFailure(new GetMediaFailureArgs()
				{
					DynamicProperties = getMediaArgs.DynamicProperties,
					Audio = getMediaArgs.Audio,
					AudioDeviceNumber = getMediaArgs.AudioDeviceNumber,
					Video = getMediaArgs.Video,
					VideoDeviceNumber = getMediaArgs.VideoDeviceNumber,
					VideoFrameRate = getMediaArgs.VideoFrameRate,
					VideoHeight = getMediaArgs.VideoHeight,
					VideoWidth = getMediaArgs.VideoWidth,
					Exception = exception
				});
			}
		}

		/// <summary>
		/// Raised after either outcome and carries only the request settings, so handlers must use
		/// OnSuccess or OnFailure to tell which outcome occurred.
		/// </summary>
		private static void RaiseGetMediaComplete(GetMediaArgs getMediaArgs)
		{
			if (getMediaArgs.OnComplete != null)
			{
				getMediaArgs.OnComplete(new GetMediaCompleteArgs()
				{
					DynamicProperties = getMediaArgs.DynamicProperties,
					Audio = getMediaArgs.Audio,
					AudioDeviceNumber = getMediaArgs.AudioDeviceNumber,
					Video = getMediaArgs.Video,
					VideoDeviceNumber = getMediaArgs.VideoDeviceNumber,
					VideoFrameRate = getMediaArgs.VideoFrameRate,
					VideoHeight = getMediaArgs.VideoHeight,
					VideoWidth = getMediaArgs.VideoWidth
				});
			}
		}

		/// <summary>
		/// Gets media asynchronously.
		/// </summary>
		/// <param name="getMediaArgs">The arguments.</param>
		/// <returns>The task.</returns>
		public static Task<GetMediaSuccessArgs> GetMediaAsync(GetMediaArgs getMediaArgs)
		{
			// Bridges the callback API to a Task: success sets the result and failure sets the
			// exception, and the TrySet calls keep a second signal from throwing.
			TaskCompletionSource<GetMediaSuccessArgs> tcs = new TaskCompletionSource<GetMediaSuccessArgs>();
			// A null request fails here with NullReferenceException, before GetMedia's own null
			// check is reached.
			getMediaArgs.OnSuccess = new SingleAction<GetMediaSuccessArgs>((e) =>
			{
				tcs.TrySetResult(e);
			});
			getMediaArgs.OnFailure = new SingleAction<GetMediaFailureArgs>((e) =>
			{
				tcs.TrySetException(e.Exception);
			});
			// Any caller-set OnSuccess, OnFailure and OnComplete are overwritten; OnComplete is
			// cleared, so no completion callback is raised on this path.
			getMediaArgs.OnComplete = null;
			// If GetMedia throws synchronously, for example when a required capture provider is
			// missing, the exception propagates from GetMediaAsync itself rather than faulting the
			// returned task.
			GetMedia(getMediaArgs);
			return tcs.Task;
		}
	}
}
