using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Args for the <see cref="VALMEBEX.IceLink.WebRTC.AudioCaptureProvider.OnUnmuted"/> event.
	/// </summary>
	public class AudioCaptureUnmutedArgs
	{
		/// <summary>
		/// The capture provider.
		/// </summary>
		/// <value>The capture provider.</value>
		public AudioCaptureProvider CaptureProvider { get; set; }
	}

	/// <summary>
	/// Args for the <see cref="VALMEBEX.IceLink.WebRTC.AudioCaptureProvider.OnDisconnected"/> event.
	/// </summary>
	public class AudioCaptureDisconnectedArgs
	{
		/// <summary>
		/// The capture provider.
		/// </summary>
		/// <value>The capture provider.</value>
		public AudioCaptureProvider CaptureProvider { get; set; }
	}

	/// <summary>
	/// Args for the <see cref="VALMEBEX.IceLink.WebRTC.AudioCaptureProvider.OnLevel"/> event.
	/// </summary>
	public class AudioCaptureLevelArgs
	{
		/// <summary>
		/// The capture provider.
		/// </summary>
		/// <value>The capture provider.</value>
		public AudioCaptureProvider CaptureProvider { get; set; }

		/// <summary>
		/// The audio level.
		/// </summary>
		/// <value>The audio level.</value>
		public double Level { get; set; }
	}

	/// <summary>
	/// Represents an audio capture provider.
	/// </summary>
	public abstract class AudioCaptureProvider : CaptureProvider
	{
		#region Base Overrides

		/// <summary>
		/// Gets the label of this instance.
		/// </summary>
		/// <returns>The label.</returns>
		public abstract string GetLabel();

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		/// <param name="captureArgs">The capture arguments.</param>
		public abstract void Initialize(AudioCaptureInitializeArgs captureArgs);

		/// <summary>
		/// Starts this instance.
		/// </summary>
		/// <returns>True if this instance started, false otherwise.</returns>
		public abstract bool Start();

		/// <summary>
		/// Stops this instance.
		/// </summary>
		public abstract void Stop();

		/// <summary>
		/// Destroys this instance.
		/// </summary>
		public abstract void Destroy();

		/// <summary>
		/// Gets the names of the devices that are available through this instance.
		/// </summary>
		/// <returns>The device names.</returns>
		public abstract string[] GetDeviceNames();

		#endregion

		/// <summary>
		/// Mute state is written under _MutedLock but read without it.
		/// </summary>
		private bool _Muted;
		private object _MutedLock = new object();
		/// <summary>
		/// Returns true if the audio capture is muted, false otherwise.
		/// </summary>
		/// <value><c>true</c> if is muted; otherwise, <c>false</c>.</value>
		public bool IsMuted
		{
			get { return _Muted; }
		}

		private float _Volume = 1.0f;
		/// <summary>
		/// Gets or sets the percent volume of the capture.
		/// </summary>
		/// <value>The volume.</value>
		public float Volume
		{
			get
			{
				return _Volume;
			}
			set
			{
				// Only negative values are clamped; values above 1 amplify, and samples are
				// clipped to the 16-bit range in RaiseFrame.
				_Volume = MathAssistant.Max(value, 0);
			}
		}

		private int _DeviceNumber;
		/// <summary>
		/// The device number.
		/// </summary>
		/// <value>The device number.</value>
		public int DeviceNumber
		{
			get { return _DeviceNumber; }
			// The change event fires on every assignment, even when the value stays the same.
			protected set
			{
				int lastDeviceNumber = _DeviceNumber;
				_DeviceNumber = value;
				SingleAction<AudioDeviceNumberChangedArgs> onDeviceNumberChanged = OnDeviceNumberChanged;
				if (onDeviceNumberChanged != null)
				{
					onDeviceNumberChanged(new AudioDeviceNumberChangedArgs()
					{
						CaptureProvider = this,
						LastDeviceNumber = lastDeviceNumber,
						DeviceNumber = value
					});
				}
			}
		}

		private int? _DesiredDeviceNumber;
		/// <summary>
		/// The desired device number.
		/// </summary>
		public int? DesiredDeviceNumber
		{
			get { return _DesiredDeviceNumber; }
		}

		private int _DesiredClockRate;
		/// <summary>
		/// The desired clock rate.
		/// </summary>
		public int DesiredClockRate
		{
			get { return _DesiredClockRate; }
		}

		private int _DesiredChannels;
		/// <summary>
		/// The desired number of channels.
		/// </summary>
		public int DesiredChannels
		{
			get { return _DesiredChannels; }
		}

		/// <summary>
		/// Raised when the device number changes.
		/// </summary>
		public event SingleAction<AudioDeviceNumberChangedArgs> OnDeviceNumberChanged;

		/// <summary>
		/// Raised when an audio frame is captured.
		/// </summary>
		public event SingleAction<AudioFrameCapturedArgs> OnFrame;

		/// <summary>
		/// Raised when the stream is muted.
		/// </summary>
		public event SingleAction<AudioCaptureMutedArgs> OnMuted;

		/// <summary>
		/// Raised when the stream is unmuted.
		/// </summary>
		public event SingleAction<AudioCaptureUnmutedArgs> OnUnmuted;

		/// <summary>
		/// Raised when the stream is disconnected.
		/// </summary>
		public event SingleAction<AudioCaptureDisconnectedArgs> OnDisconnected;

		/// <summary>
		/// Raised when the level of the captured stream changes.
		/// </summary>
		public event SingleAction<AudioCaptureLevelArgs> OnLevel;

		private bool _Initialized;
		private object _InitializedLock = new object();
		/// <summary>
		/// Gets if the instance was initialized.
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
		
		private bool _Running;
		private object _RunningLock = new object();
		/// <summary>
		/// Gets if the instance was started.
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
		
		private bool _Destroyed;
		private object _DestroyedLock = new object();
		/// <summary>
		/// Gets if the instance was destroyed.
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
		
		private string[] _TargetPeerIds;
		/// <summary>
		/// Gets or sets the IDs of the peers that will receive this stream.
		/// </summary>
		/// <value>The target peer ids.</value>
		public string[] TargetPeerIds
		{
			get { return _TargetPeerIds; }
			set { _TargetPeerIds = value; }
		}

		/// <summary>
		/// Raises the frame event.
		/// </summary>
		/// <param name="buffer">The audio buffer.</param>
		protected void RaiseFrame(AudioBuffer buffer)
		{
			RaiseFrame(buffer, TargetPeerIds);
		}

		/// <summary>
		/// Raises the frame event.
		/// </summary>
		/// <param name="buffer">The audio buffer.</param>
		/// <param name="peerIds">The IDs of the peers that should receive the buffer.</param>
		protected virtual void RaiseFrame(AudioBuffer buffer, string[] peerIds)
		{
			// WebRTC modules do not support encoded buffers.
			// Note: the audio provider may have taken a custom path to convert the incoming event to a non-encoded buffer. For example, VALMEBEX.IceLink.Android.
			if (!buffer.Encoded)
			{
				// WebRTC modules do not support unaligned buffers.
				if (buffer.Length % 2 == 0)
				{
					// Handle mute and volume.
					if (IsMuted)
					{
						buffer.Mute();
					}
					else
					{
						if (Volume != 1.0f)
						{
							// Each sample is scaled in place and clamped to the short range so it
							// does not wrap around; volume 2 turns 20000 into 32767.
							for (int i = buffer.Index; i < buffer.Index + buffer.Length; i += 2)
							{
								float value = SoundUtility.ReadPcmShort(buffer.Data, i);
								value *= Volume;
								if (value > short.MaxValue)
								{
									value = short.MaxValue;
								}
								if (value < short.MinValue)
								{
									value = short.MinValue;
								}
								SoundUtility.WritePcmShort((short)value, buffer.Data, i);
							}
						}
					}

					// Handle level.
					SingleAction<AudioCaptureLevelArgs> onLevel = OnLevel;
					if (onLevel != null)
					{
						double sumOfPowers = 0;
						// The level is the RMS of the samples as floats; an empty buffer gives
						// 0/0, which is NaN.
						int numValues = buffer.Length / 2;
						for (int i = buffer.Index; i < buffer.Index + buffer.Length; i += 2)
						{
							short value = SoundUtility.ReadPcmShort(buffer.Data, i);
							float floatValue = AudioBuffer.FloatFromShort(value);
							sumOfPowers += Math.Pow(floatValue, 2);
						}
						double level = Math.Sqrt(sumOfPowers / numValues);

						onLevel(new AudioCaptureLevelArgs()
						{
							CaptureProvider = this,
							Level = level
						});
					}
				}
			}

			// Handle reset timestamp.
			buffer.ResetTimestamp = buffer.ResetTimestamp || _ResetTimestamp;
			_ResetTimestamp = false; // Reset for next raise.		

			// Raise frame.
			SingleAction<AudioFrameCapturedArgs> onFrame = OnFrame;
			if (onFrame != null)
			{
				onFrame(new AudioFrameCapturedArgs()
				{
					CaptureProvider = this,
					Buffer = buffer,
					PeerIds = peerIds
				});
			}
		}

		/// <summary>
		/// Initializes the instance (framework-internal use only).
		/// </summary>
		/// <param name="captureArgs">The capture args.</param>
		internal bool InitializeInternal(AudioCaptureInitializeArgs captureArgs)
		{
			// Initialization runs once; the desired settings are stored before the subclass's
			// Initialize so it can read them.
			lock (_InitializedLock)
			{
				if (_Initialized)
				{
					return false;
				}
				_Initialized = true;
				_ResetTimestamp = false; // No need to reset timestamp on first start.				
				_DesiredDeviceNumber = captureArgs.DeviceNumber;
				_DesiredClockRate = captureArgs.ClockRate;
				_DesiredChannels = captureArgs.Channels;
				Initialize(captureArgs);
			}
			return true;
		}
		private volatile bool _ResetTimestamp;

		/// <summary>
		/// Starts the instance (framework-internal use only).
		/// </summary>
		internal bool StartInternal()
		{
			lock (_RunningLock)
			{
				if (_Running)
				{
					return false;
				}
				_Running = true;
				// Only a restart, not the first start, asks the next frame to reset its timestamp.
				if (_WasRunning)
				{
					_ResetTimestamp = true;
				}
				return Start();
			}
		}

		/// <summary>
		/// Stops the instance (framework-internal use only).
		/// </summary>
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
				// Set only after Stop has run, so that a later StartInternal marks its frames for
				// a timestamp reset.
				_WasRunning = true;
			}
			return true;
		}
		private volatile bool _WasRunning;

		/// <summary>
		/// Destroys the instance (framework-internal use only).
		/// </summary>
		internal bool DestroyInternal()
		{
			lock (_DestroyedLock)
			{
				if (_Destroyed)
				{
					return false;
				}
				_Destroyed = true;
				Destroy();
			}
			// The disconnect event is raised outside the lock, and only on the first destroy.
			SingleAction<AudioCaptureDisconnectedArgs> onDisconnected = OnDisconnected;
			if (onDisconnected != null)
			{
				onDisconnected(new AudioCaptureDisconnectedArgs()
				{
					CaptureProvider = this
				});
			}
			return true;
		}

		/// <summary>
		/// Switches to the specified device number.
		/// </summary>
		/// <param name="deviceNumber">The device number.</param>
		public bool SwitchToDeviceNumber(int deviceNumber)
		{
			// The check is against the current device number, not the desired one.
			if (deviceNumber == _DeviceNumber) return true;
			try
			{
				// The desired number is set between stop and start so the restarted subclass uses
				// the new device.
				StopInternal();
				_DesiredDeviceNumber = deviceNumber;
				return StartInternal();
			}
			catch (Exception ex)
			{
				Log.Error(string.Format("Could not switch audio capture to device {0}.", deviceNumber.ToString()), ex);
				return false;
			}
		}

		/// <summary>
		/// Mutes this instance.
		/// </summary>
		/// <returns>True if this instance was muted, false otherwise.</returns>
		public bool Mute()
		{
			lock (_MutedLock)
			{
				if (_Muted)
				{
					return false;
				}
				_Muted = true;
			}
			// Handlers run outside the lock, and only when the state actually changed.
			SingleAction<AudioCaptureMutedArgs> onMuted = OnMuted;
			if (onMuted != null)
			{
				onMuted(new AudioCaptureMutedArgs()
				{
					CaptureProvider = this
				});
			}
			return true;
		}

		/// <summary>
		/// Unmutes this instance.
		/// </summary>
		/// <returns>True if this instance was unmuted, false otherwise.</returns>
		public bool Unmute()
		{
			lock (_MutedLock)
			{
				if (!_Muted)
				{
					return false;
				}
				_Muted = false;
			}
			SingleAction<AudioCaptureUnmutedArgs> onUnmuted = OnUnmuted;
			if (onUnmuted != null)
			{
				onUnmuted(new AudioCaptureUnmutedArgs()
				{
					CaptureProvider = this
				});
			}
			return true;
		}
	}
}
