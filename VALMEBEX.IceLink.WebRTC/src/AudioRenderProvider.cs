using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents a render provider that plays buffers of audio (for example, in a speaker).
	/// </summary>
	public abstract class AudioRenderProvider : RenderProvider
	{
		private object _MutedLock = new object();
		private bool _IsMuted;
		private volatile bool _IsRendering;
		private float _Volume = 1.0f;
		private int _ClockRate;
		private int _Channels;

		private object _InitializedLock = new object();
		private bool _Initialized;
		private object _DestroyedLock = new object();
		private bool _Destroyed;

		/// <summary>
		/// Initializes a new instance of the <see cref="AudioRenderProvider"/> class.
		/// </summary> 
		protected AudioRenderProvider()
		{
		}

		/// <summary>
		/// Gets a value indicating whether this component is muted.
		/// </summary>
		/// <value>
		///   <c>true</c> if muted; otherwise, <c>false</c>.
		/// </value> 
		public bool IsMuted
		{
			get
			{
				lock (_MutedLock)
				{ 
					return _IsMuted;
				}
			}
		}

		/// <summary>
		/// Gets or sets the volume level of the speaker.
		/// </summary>
		/// <value>
		/// The volume level of the speaker.
		/// </value> 
		public float Volume
		{
			get
			{
				return _Volume;
			}
			set
			{
				// Negative values clamp to zero; there is no upper bound, so values above one
				// amplify and rely on the clipping in RenderInternal.
				_Volume = MathAssistant.Max(value, 0.0f);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this component is currently rendering buffers.
		/// </summary>
		/// <value>
		///   <c>true</c> if rendering; otherwise, <c>false</c>.
		/// </value> 
		public bool IsRendering
		{
			get
			{
				return _IsRendering;
			}
		}

		/// <summary>
		/// Gets the audio clock rate.
		/// </summary>
		/// <value>
		/// The audio clock rate.
		/// </value> 
		public int ClockRate
		{
			get
			{
				return _ClockRate;
			}
		}

		/// <summary>
		/// Gets the number of audio channels.
		/// </summary>
		/// <value>
		/// The number of audio channels.
		/// </value> 
		public int Channels
		{
			get
			{
				return _Channels;
			}
		}

		/// <summary>
		/// Occurs when the speaker is muted.
		/// </summary>
		public event SingleAction<AudioRenderMutedArgs> OnMuted;

		/// <summary>
		/// Occurs when the speaker is unmuted.
		/// </summary>
		public event SingleAction<AudioRenderUnmutedArgs> OnUnmuted;

		/// <summary>
		/// Mutes the speaker.
		/// </summary>
		/// <returns>True if muted; false otherwise.</returns>
		public bool Mute()
		{
			lock (_MutedLock)
			{
				// A repeat call returns false and raises no event, so OnMuted fires once per real
				// state change.
				if (_IsMuted)
				{
					return false;
				}
				_IsMuted = true;
			}

			// The handler is copied to a local so a concurrent unsubscribe cannot null it between
			// the check and the call; it runs outside the lock so handlers may call back into Mute
			// or Unmute.
			var onMuted = OnMuted;
			if (onMuted != null)
			{
				onMuted(new AudioRenderMutedArgs() { RenderProvider = this });
			}
			return true;
		}

		/// <summary>
		/// Unmutes the speaker.
		/// </summary>
		/// <returns>True if unmuted; false otherwise.</returns>
		public bool Unmute()
		{
			lock (_MutedLock)
			{
				// Unmuting an unmuted speaker returns false and raises no event.
				if (!_IsMuted)
				{
					return false;
				}
				_IsMuted = false;
			}

			var onUnmuted = OnUnmuted;
			if (onUnmuted != null)
			{
				onUnmuted(new AudioRenderUnmutedArgs() { RenderProvider = this });
			}
			return true;
		}

		/// <summary>
		/// Renders an audio buffer through the speaker.
		/// </summary>
		/// <param name="frame">The audio buffer to render.</param>
		public abstract void Render(AudioBuffer frame);
		/// <summary>
		/// Applies mute or volume in place on the frame's bytes before handing it to the subclass,
		/// so callers must not reuse the buffer expecting original samples.
		/// </summary>
		internal void RenderInternal(AudioBuffer frame)
		{
			try
			{
				// Cleared in finally so an exception from Render does not leave the flag stuck
				// true.
				_IsRendering = true;

				if (IsMuted)
				{
					frame.Mute();
				}
				else
				{
					// Skips the sample loop at exactly unity gain to avoid touching every sample.
					if (Volume != 1.0f)
					{
						int end = frame.Index + frame.Length;
						// Samples are 16-bit PCM, two bytes each; for example Index 0 and Length
						// 960 scale 480 samples.
						for (int i = frame.Index; i < end; i += 2)
						{
							float sample = (float)SoundUtility.ReadPcmShort(frame.Data, i);
							sample *= Volume;
							// Clamping stops a boosted sample from wrapping: 20000 at volume 2.0
							// gives 40000, stored as 32767.
							if (sample > Int16.MaxValue)
							{
								sample = (float)Int16.MaxValue;
							}
							if (sample < Int16.MinValue)
							{
								sample = (float)Int16.MinValue;
							}
							SoundUtility.WritePcmShort((Int16)sample, frame.Data, i);
						}
					}
				}

				Render(frame);
			}
			finally
			{
				_IsRendering = false;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this component has been initialized.
		/// </summary>
		/// <value>
		///   <c>true</c> if initialized; otherwise, <c>false</c>.
		/// </value> 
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
		/// Gets a value indicating whether this component has been destroyed.
		/// </summary>
		/// <value>
		///   <c>true</c> if destroyed; otherwise, <c>false</c>.
		/// </value> 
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
		/// Initializes this component.
		/// </summary>
		/// <param name="renderArgs">The initialization arguments.</param>
		public abstract void Initialize(AudioRenderInitializeArgs renderArgs);
		/// <summary>
		/// Only the first call initializes; later calls return false without reaching the subclass.
		/// </summary>
		internal bool InitializeInternal(AudioRenderInitializeArgs renderArgs)
		{
			lock (_InitializedLock)
			{
				if (_Initialized)
				{
					return false;
				}
				_Initialized = true;

				// ClockRate and Channels are set before the subclass Initialize so it can read
				// them through the properties.
				_ClockRate = renderArgs.ClockRate;
				_Channels = renderArgs.Channels;

				Initialize(renderArgs);
			}

			return true;
		}

		/// <summary>
		/// Destroys this component.
		/// </summary>
		public abstract void Destroy();
		/// <summary>
		/// Destroy runs at most once; repeat calls return false.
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

			return true;
		}
	}
}
