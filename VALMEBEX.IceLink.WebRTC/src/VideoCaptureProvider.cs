using System;
using System.Linq;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// VideoDeviceNumberChanged event arguments.
	/// 
	/// <example>
	/// 
	/// <code language="C#">
	/// webRTCManager.VideoCaptureProvider.OnDeviceNumberChanged += delegate(VideoDeviceNumberChangedArgs e)
	/// {
	/// 	Log.InfoFormat("Capture device changed from {0} to {1}.", e.LastDeviceNumber, e.DeviceNumber);
	/// };
	/// </code>
	/// 
	/// <code language="Java">
	/// webRTCManager.getVideoCaptureProvider().setOnDeviceNumberChanged(new EventHandler&lt;VideoDeviceNumberChangedArgs&gt;()
	/// {
	/// 	&#64;Override
	/// 	public void onEvent(VideoDeviceNumberChangedArgs e)
	/// 	{
	/// 		Log.InfoFormat("Capture device changed from {0} to {1}.", e.getLastDeviceNumber(), e.getDeviceNumber());
	/// 	}
	/// });
	/// </code>
	/// 
	/// <code language="JavaScript">
	/// webRTCManager.getVideoCaptureProvider().setOnDeviceNumberChanged(function(e) {
	///   Log.InfoFormat("Capture device changed from {0} to {1}.", e.getLastDeviceNumber(), e.getDeviceNumber());
	/// });
	/// </code>
	/// </example>
	/// </summary>
	public class VideoDeviceNumberChangedArgs
	{
		public VideoDeviceNumberChangedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the last capture device number.
		/// </summary>
		/// <value>The last device number.</value>
		public int LastDeviceNumber
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the capture device number.
		/// </summary>
		/// <value>The capture devicec number.</value>
		public int DeviceNumber
		{
			get;
			set;
		}
	}

	/// <summary>
	/// VideoFrameCaptured event arguments.
	/// 
	/// <example>
	/// 
	/// <code language="C#">
	/// webRTCManager.VideoCaptureProvider.OnFrame += delegate(VideoFrameCapturedArgs e)
	/// {
	/// 	Log.InfoFormat("Captured frame of {0}x{1} with {2}-byte Y, {3}-byte U, {4}-byte V.", e.Buffer.Width, e.Buffer.Height, e.Buffer.Planes[0].Length, e.Buffer.Planes[1].Length, e.Buffer.Planes[2].Length);
	/// };
	/// </code>
	/// 
	/// <code language="Java">
	/// webRTCManager.getVideoCaptureProvider().setOnFrame(new EventHandler&lt;VideoFrameCapturedArgs&gt;()
	/// {
	/// 	&#64;Override
	/// 	public void onEvent(VideoFrameCapturedArgs e)
	/// 	{
	/// 		Log.InfoFormat("Captured frame of {0}x{1} with {2}-byte Y, {3}-byte U, {4}-byte V.", e.getBuffer().getWidth(), e.getBuffer().getHeight(), e.getBuffer().getPlanes()[0].length, e.getBuffer().getPlanes()[1].length, e.getBuffer().getPlanes()[2].length);
	/// 	}
	/// });
	/// </code>
	/// 
	/// <code language="JavaScript">
	/// webRTCManager.getVideoCaptureProvider().setOnFrame(function(e) {
	///   Log.InfoFormat("Captured frame of {0}x{1} with {2}-byte Y, {3}-byte U, {4}-byte V.", e.getBuffer().getWidth(), e.getBuffer().getHeight(), e.getBuffer().getPlanes()[0].length, e.getBuffer().getPlanes()[1].length, e.getBuffer().getPlanes()[2].length);
	/// });
	/// </code>
	/// </example>
	/// </summary>
	public class VideoFrameCapturedArgs
	{
		public VideoFrameCapturedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the video frame.
		/// </summary>
		/// <value>The frame.</value>
		public VideoBuffer Buffer
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the peer identifiers to receive the frame.
		/// </summary>
		/// <value>The peer identifiers.</value>
		public string[] PeerIds
		{
			get;
			set;
		}
	}

	/// <summary>
	/// VideoCaptureMuted event arguments.
	/// </summary>
	public class VideoCaptureMutedArgs
	{
		public VideoCaptureMutedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}
	}

	/// <summary>
	/// VideoCaptureUnmuted event arguments.
	/// </summary>
	public class VideoCaptureUnmutedArgs
	{
		public VideoCaptureUnmutedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}
	}

	/// <summary>
	/// VideoCapturePreviewMuted event arguments.
	/// </summary>
	public class VideoCapturePreviewMutedArgs
	{
		public VideoCapturePreviewMutedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}
	}

	/// <summary>
	/// VideoCapturePreviewUnmuted event arguments.
	/// </summary>
	public class VideoCapturePreviewUnmutedArgs
	{
		public VideoCapturePreviewUnmutedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}
	}

	/// <summary>
	/// VideoCaptureDisconnected event arguments.
	/// </summary>
	public class VideoCaptureDisconnectedArgs
	{
		public VideoCaptureDisconnectedArgs()
			: base()
		{
			// DO NOTHING.
		}

		/// <summary>
		/// Gets the video capture provider.
		/// </summary>
		/// <value>The provider.</value>
		public VideoCaptureProvider CaptureProvider
		{
			get;
			set;
		}
	}

	/// <summary>
	/// A video capture provider.
	/// </summary>
	public abstract class VideoCaptureProvider : CaptureProvider
	{
		#region Fields

		private object _MutedLock = new object();
		private object _PreviewMutedLock = new object();
		private object _InitializedLock = new object();
		private object _RunningLock = new object();
		private object _DestroyedLock = new object();
		private bool _Muted;
		private bool _PreviewMuted;
		private int _DeviceNumber;
		private int? _DesiredDeviceNumber;
		private int _DesiredFrameRate;
		private int _DesiredWidth;
		private int _DesiredHeight;
		private int _DesiredClockRate;
		private bool _Initialized;
		private bool _Running;
		private bool _Destroyed;
		private string[] _TargetPeerIds;
		/// <summary>
		/// Volatile because frames may be raised on a capture thread while other threads read it.
		/// </summary>
		private volatile bool LastImageWasMuted = false;

		#endregion
		#region Constructors

		/// <summary>
		/// Creates a new video capture provider.
		/// </summary>
		protected VideoCaptureProvider()
			: base()
		{
			// DO NOTHING.
		}

		#endregion
		#region Properties

		/// <summary>
		/// Gets whether or not capture is muted.
		/// </summary>
		public bool IsMuted
		{
			get
			{
				return _Muted;
			}
		}

		/// <summary>
		/// Gets whether or not capture preview is muted.
		/// </summary>
		public bool IsPreviewMuted
		{
			get
			{
				return _PreviewMuted;
			}
		}

		/// <summary>
		/// Gets the capture device number that is in use. May be -1 during initialization.
		/// </summary>
		public int DeviceNumber
		{
			get
			{
				return _DeviceNumber;
			}
			// The change event fires on every set, also when the value does not change.
			set
			{
				var lastDeviceNumber = _DeviceNumber;
				_DeviceNumber = value;
				
				// Copied to a local so a handler removed on another thread between check and call
				// cannot cause a null call.
				var onDeviceNumberChanged = OnDeviceNumberChanged;
				if (onDeviceNumberChanged != null)
				{
					onDeviceNumberChanged(new VideoDeviceNumberChangedArgs()
					{
						CaptureProvider = this,
						LastDeviceNumber = lastDeviceNumber,
						DeviceNumber = value
					});
				}
			}
		}

		/// <summary>
		/// Gets the desired capture device number.
		/// </summary>
		public int? DesiredDeviceNumber
		{
			get
			{
				return _DesiredDeviceNumber;
			}
		}

		/// <summary>
		/// Gets the desired capture frame rate.
		/// </summary>
		public int DesiredFrameRate
		{
			get
			{
				return _DesiredFrameRate;
			}
		}

		/// <summary>
		/// Gets the desired capture frame width.
		/// </summary>
		public int DesiredWidth
		{
			get
			{
				return _DesiredWidth;
			}
		}

		/// <summary>
		/// Gets the desired capture frame height.
		/// </summary>
		public int DesiredHeight
		{
			get
			{
				return _DesiredHeight;
			}
		}

		/// <summary>
		/// Gets the desired capture clock rate.
		/// </summary>
		public int DesiredClockRate
		{
			get
			{
				return _DesiredClockRate;
			}
		}

		public VideoBuffer MutedFrame
		{
			get;
			set;
		}

		#region Event Handlers

		/// <summary>
		/// Fires when the capture device number changes.
		/// </summary>
		public event SingleAction<VideoDeviceNumberChangedArgs> OnDeviceNumberChanged;

		/// <summary>
		/// Fires when a frame is captured.
		/// </summary>
		public event SingleAction<VideoFrameCapturedArgs> OnFrame;

		/// <summary>
		/// Fires when capture is muted.
		/// </summary>
		public event SingleAction<VideoCaptureMutedArgs> OnMuted;

		/// <summary>
		/// Fires when capture is unmuted.
		/// </summary>
		public event SingleAction<VideoCaptureUnmutedArgs> OnUnmuted;

		/// <summary>
		/// Fires when capture preview is muted.
		/// </summary>
		public event SingleAction<VideoCapturePreviewMutedArgs> OnPreviewMuted;

		/// <summary>
		/// Fires when capture preview is unmuted.
		/// </summary>
		public event SingleAction<VideoCapturePreviewUnmutedArgs> OnPreviewUnmuted;

		/// <summary>
		/// Fires when the capture device disconnects.
		/// </summary>
		public event SingleAction<VideoCaptureDisconnectedArgs> OnDisconnected;

		#endregion

		/// <summary>
		/// Gets whether or not the provider has been initialized.
		/// </summary>
		public bool IsInitialized
		{
			get
			{
				lock (_InitializedLock)
				{
					return _Initialized;
				}
			}
		}

		/// <summary>
		/// Gets whether or not the provider is running.
		/// </summary>
		public bool IsRunning
		{
			get
			{
				lock (_RunningLock)
				{
					return _Running;
				}
			}
		}

		/// <summary>
		/// Gets whether or not the provider is destroyed.
		/// </summary>
		public bool IsDestroyed
		{
			get
			{
				lock (_DestroyedLock)
				{
					return _Destroyed;
				}
			}
		}

		/// <summary>
		/// Gets or sets the target peer identifiers to receive captured video frames.
		/// </summary>
		public string[] TargetPeerIds
		{
			get
			{
				return _TargetPeerIds;
			}
			set
			{
				_TargetPeerIds = value;
			}
		}

		#endregion
		#region Methods

		/// <summary>
		/// Gets the label.
		/// </summary>
		public abstract string GetLabel();

		/// <summary>
		/// Attempts to initialize the capture provider with the specified parameters.
		/// </summary>
		public abstract void Initialize(VideoCaptureInitializeArgs captureArgs);

		/// <summary>
		/// Starts capturing.
		/// </summary>
		public abstract bool Start();

		/// <summary>
		/// Stops capturing.
		/// </summary>
		public abstract void Stop();

		/// <summary>
		/// Destroys the capture provider.
		/// </summary>
		public abstract void Destroy();

		/// <summary>
		/// Gets the preview control.
		/// </summary>
		/// <returns>The control to preview the captured video, or <c>null</c>.</returns>
		public abstract object GetPreviewControl();

		/// <summary>
		/// Gets the device names.
		/// </summary>
		/// <value>The device names.</value>
		public abstract string[] GetDeviceNames();

		/// <summary>
		/// Gets the device number of the closest front-facing camera, or -1 if not available.
		/// </summary>
		/// <returns>The device number.</returns>
		public abstract int GetFrontDeviceNumber();

		/// <summary>
		/// Gets the device number of the closest rear-facing camera, or -1 if not available.
		/// </summary>
		/// <returns>The device number.</returns>
		public abstract int GetRearDeviceNumber();

		protected void RaiseFrame(VideoBuffer buffer)
		{
			RaiseFrame(buffer, TargetPeerIds);
		}

		protected virtual void RaiseFrame(VideoBuffer buffer, string[] peerIds)
		{
			//De-reference inactive captured buffers by pointing them to the supplied "muted" buffer.
			if (!buffer.Encoded && IsMuted && MutedFrame != null)
			{
				buffer = MutedFrame;
			}

			//Overwrite buffer properties to account for buffer swap.
			bool muteStatusChanged = LastImageWasMuted;
			bool isMuted = (buffer == MutedFrame);
			// A new buffer is made around the muted frame's planes so that flags set below do not
			// end up on the shared MutedFrame.
			if (isMuted) buffer = new VideoBuffer(buffer.Width, buffer.Height, buffer.Rotate, buffer.Planes, buffer.Format);
			// On any switch between real and muted images a key frame is requested so the receiver
			// can decode the new content at once.
			if (muteStatusChanged != isMuted)
			{
				buffer.ResetKeyFrame = true;
			}

			//Invoke event handler.
			var onFrame = OnFrame;
			if (onFrame != null)
			{
				onFrame(new VideoFrameCapturedArgs()
				{
					CaptureProvider = this,
					Buffer = buffer,
					PeerIds = peerIds
				});
			}

			//Record last mute status.
			LastImageWasMuted = isMuted;
		}

		internal bool InitializeInternal(VideoCaptureInitializeArgs captureArgs)
		{
			lock (_InitializedLock)
			{
				// Initialization happens only once; later calls return false and leave the desired
				// values as they were.
				if (_Initialized)
				{
					return false;
				}
				_Initialized = true;
				_DesiredDeviceNumber = captureArgs.DeviceNumber;
				_DesiredHeight = captureArgs.Height;
				_DesiredWidth = captureArgs.Width;
				_DesiredFrameRate = captureArgs.FrameRate;
				_DesiredClockRate = captureArgs.ClockRate;
				Initialize(captureArgs);
			}
			return true;
		}
				
		internal bool StartInternal()
		{
			lock (_RunningLock)
			{
				if (_Running)
				{
					return false;
				}
				_Running = true;
				// The running flag is set before Start is called, so a failed Start still counts
				// as running until StopInternal.
				return Start();
			}
		}

		internal bool StopInternal()
		{
			lock (_RunningLock)
			{
				if (!_Running)
				{
					return false;
				}
				_Running = false;
				Stop();
			}
			return true;
		}

		internal bool DestroyInternal()
		{
			bool didDestroy = false;
			lock (_DestroyedLock)
			{
				if (!_Destroyed)
				{
					_Destroyed = true;
					// Destroy runs under the lock, but the disconnect event fires outside it so
					// handlers can call back into the provider.
					Destroy();
					didDestroy = true;
				}
			}
			if (didDestroy)
			{
				var onDisconnected = OnDisconnected;
				if (onDisconnected != null)
				{
					onDisconnected(new VideoCaptureDisconnectedArgs()
					{
						CaptureProvider = this
					});
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Attempts to switch capture to the specified device number.
		/// </summary>
		/// <param name="deviceNumber">The device number.</param>
		/// <returns><c>true</c> if switching was successful.</returns>
		public bool SwitchToDeviceNumber(int deviceNumber)
		{
			// Compared with the current device, not the desired one; switching to the device in
			// use does nothing and returns true.
			if (deviceNumber != _DeviceNumber)
			{
				try
				{
					StopInternal();
					// The desired number is set between stop and start so Start sees the new
					// device.
					_DesiredDeviceNumber = deviceNumber;
					return StartInternal();
				}
				catch (Exception ex)
				{
					Log.Error(string.Format("Could not switch video capture to device {0}.", deviceNumber.ToString()), ex);
					return false;
				}
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Attempts to update video parameters on the running capture device.
		/// </summary>
		/// <param name="width">A new frame width. Use <c>0</c> to keep the current value.</param>
		/// <param name="height">A new frame height. Use <c>0</c> to keep the current value.</param>
		/// <param name="frameRate">A new frame rate. Use <c>0</c> to keep the current value.</param>
		/// <returns><c>true</c> if switching was successful.</returns>
		public bool SwitchParameters(int width, int height, int frameRate)
		{
			if (width == 0 && height == 0 && frameRate == 0)
			{
				return true;
			}
			// A 0 argument counts as a change here because it differs from the stored value, so
			// capture restarts while the 0 fields keep their values.
			if (width != DesiredWidth || height != DesiredHeight || frameRate != DesiredFrameRate)
			{
				try
				{
					StopInternal();
					if (width != 0)
					{
						_DesiredWidth = width;
					}
					if (height != 0)
					{
						_DesiredHeight = height;
					}
					if (frameRate != 0)
					{
						_DesiredFrameRate = frameRate;
					}
					return StartInternal();
				}
				catch (Exception ex)
				{
					Log.Error(string.Format("Could not set video capture resolution to {0}x{1}.", width.ToString(), height.ToString()), ex);
					return false;
				}
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Mutes the captured video framtes.
		/// </summary>
		public bool Mute()
		{
			var muted = false;
			// Only the state flip is locked; the event fires outside the lock and only on a real
			// change.
			lock (_MutedLock)
			{
				if (!_Muted)
				{
					_Muted = true;
					muted = true;
				}
			}

			if (muted)
			{
				var onMuted = OnMuted;
				if (onMuted != null)
				{
					onMuted(new VideoCaptureMutedArgs()
					{
						CaptureProvider = this
					});
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Unmutes the captured video frames.
		/// </summary>
		public bool Unmute()
		{
			var unmuted = false;
			lock (_MutedLock)
			{
				if (_Muted)
				{
					_Muted = false;
					unmuted = true;
				}
			}

			if (unmuted)
			{
				var onUnmuted = OnUnmuted;
				if (onUnmuted != null)
				{
					onUnmuted(new VideoCaptureUnmutedArgs()
					{
						CaptureProvider = this
					});
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Mutes the captured video preview.
		/// </summary>
		public bool MutePreview()
		{
			var muted = false;
			lock (_PreviewMutedLock)
			{
				if (!_PreviewMuted)
				{
					_PreviewMuted = true;
					muted = true;
				}
			}

			if (muted)
			{
				var onPreviewMuted = OnPreviewMuted;
				if (onPreviewMuted != null)
				{
					onPreviewMuted(new VideoCapturePreviewMutedArgs()
					{
						CaptureProvider = this
					});
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Unmutes the captured video preview.
		/// </summary>
		public bool UnmutePreview()
		{
			var unmuted = false;
			lock (_PreviewMutedLock)
			{
				if (_PreviewMuted)
				{
					_PreviewMuted = false;
					unmuted = true;
				}
			}

			if (unmuted)
			{
				var onPreviewUnmuted = OnPreviewUnmuted;
				if (onPreviewUnmuted != null)
				{
					onPreviewUnmuted(new VideoCapturePreviewUnmutedArgs()
					{
						CaptureProvider = this
					});
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Gets the distance between two sizes. If either the second width or height is less than or equal to <c>0</c>, it is assumed that we don't care about that dimension and only the other will be used.
		/// </summary>
		/// <param name="width1">A width.</param>
		/// <param name="height1">A height.</param>
		/// <param name="width2">A width.</param>
		/// <param name="height2">A height.</param>
		/// <returns>The distance.</returns>
		public static int GetSizeDistance(int width1, int height1, int width2, int height2)
		{
			// Example: desired 640x480 against 320x240 gives 320 + 240 = 560.
			if (width2 > 0 && height2 > 0)
			{
				return MathAssistant.Abs(width2 - width1) + MathAssistant.Abs(height2 - height1);
			}
			else if (width2 <= 0)
			{
				return MathAssistant.Abs(height2 - height1);
			}
			else if (height2 <= 0)
			{
				return MathAssistant.Abs(width2 - width1);
			}
			else
			{
				// Cannot be reached, since one of the tests above always holds.
				return -1;
			}
		}

		/// <summary>
		/// Gets the distance between two frame rates. If the second frame rate is less than or equal to <c>0</c>, the distance is assumed to be -1.
		/// </summary>
		/// <param name="frameRate1">A frame rate.</param>
		/// <param name="frameRate2">A frame rate.</param>
		/// <returns>The distance.</returns>
		public static int GetFrameRateDistance(int frameRate1, int frameRate2)
		{
			if (frameRate2 > 0)
			{
				return MathAssistant.Abs(frameRate2 - frameRate1);
			}
			else
			{
				// -1 marks a candidate rate that is not positive.
				return -1;
			}
		}

		/// <summary>
		/// Gets the closest size from an array of sizes to the provided desired size. If both the width and height of the desired size are less than or equal to <c>0</c>, there is no preference, so <c>0</c> is returned.
		/// </summary>
		/// <param name="desiredWidth">The desired width.</param>
		/// <param name="desiredHeight">The desired height.</param>
		/// <param name="widths">The available widths.</param>
		/// <param name="heights">The available heights.</param>
		/// <returns>The index of the closest size.</returns>
		public static int GetClosestSize(int desiredWidth, int desiredHeight, int[] widths, int[] heights)
		{
			if (widths == null || heights == null)
			{
				return -1;
			}
			if (widths.Length == 0 || heights.Length == 0)
			{
				return -1;
			}
			// Arrays of unequal length can't be paired up, so index 0 is returned.
			if (widths.Length != heights.Length)
			{
				return 0;
			}
			if (desiredWidth <= 0 && desiredHeight <= 0)
			{
				return 0;
			}

			var closestIndex = 0;
			var closestDistance = -1;
			for (int i = 0; i < widths.Length; i++)
			{
				var distance = GetSizeDistance(desiredWidth, desiredHeight, widths[i], heights[i]);
				// A candidate giving -1 becomes the best only when nothing has been picked; later
				// candidates then replace it.
				if (closestDistance == -1 || distance < closestDistance)
				{
					closestIndex = i;
					closestDistance = distance;
				}
			}
			return closestIndex;
		}

		/// <summary>
		/// Gets the closest frame rate from an array of frame rates to the provided desired frame rate. If the desired frame rate is less than or equal to <c>0</c> there is no preference, so <c>0</c> is returned.
		/// </summary>
		/// <param name="desiredFrameRate">The desired frame rate.</param>
		/// <param name="frameRates">The available frame rates.</param>
		/// <returns>The index of the closest frame rate.</returns>
		public static int GetClosestFrameRate(int desiredFrameRate, int[] frameRates)
		{
			if (frameRates == null)
			{
				return -1;
			}
			if (frameRates.Length == 0)
			{
				return -1;
			}
			if (desiredFrameRate <= 0)
			{
				return 0;
			}

			var closestIndex = 0;
			var closestDistance = -1;
			for (int i = 0; i < frameRates.Length; i++)
			{
				var distance = GetFrameRateDistance(desiredFrameRate, frameRates[i]);
				if (closestDistance == -1 || distance < closestDistance)
				{
					closestIndex = i;
					closestDistance = distance;
				}
			}
			return closestIndex;
		}

		#endregion
	}
}
