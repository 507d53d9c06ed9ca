using System.Collections.Generic;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Single-slot mailbox: Put overwrites any unread buffer, and Get hands a buffer out once, then
	/// clears the slot, returning null when empty.
	/// </summary>
	internal class AudioMixerSourceBuffer
	{
		private byte[] _Buffer;
		private object _Lock = new object();

		public AudioMixerSourceBuffer()
		{
		}

		public void Put(byte[] buffer)
		{
			lock (_Lock)
			{
				_Buffer = buffer;
			}
		}

		public byte[] Get()
		{
			lock (_Lock)
			{
				byte[] buffer = _Buffer;
				_Buffer = null;
				return buffer;
			}
		}
	}

	/// <summary>
	/// Per-source ring of five slots. Writer and reader advance independently, so a writer that
	/// laps the reader overwrites unread frames, and reading an empty slot yields null.
	/// </summary>
	internal class AudioMixerSource
	{
		private int _ClockRate;
		private int _Channels;
		private int _TargetClockRate;
		private int _TargetChannels;
		private Resampler _Resampler;

		private AudioMixerSourceBuffer[] _Ring;
		private int _WriteIndex;
		private int _ReadIndex;

		public AudioMixerSource(int clockRate, int channels, int targetClockRate, int targetChannels)
		{
			_ClockRate = clockRate;
			_Channels = channels;
			_TargetClockRate = targetClockRate;
			_TargetChannels = targetChannels;

			// The resampler exists only when the rates differ; otherwise it stays null.
			if (clockRate != targetClockRate)
			{
				_Resampler = new Resampler(clockRate, targetClockRate);
			}

			_Ring = new AudioMixerSourceBuffer[5];
			for (int i = 0; i < _Ring.Length; i++)
			{
				_Ring[i] = new AudioMixerSourceBuffer();
			}
		}

		public int ClockRate
		{
			get
			{
				return _ClockRate;
			}
		}

		public int Channels
		{
			get
			{
				return _Channels;
			}
		}

		public int TargetClockRate
		{
			get
			{
				return _TargetClockRate;
			}
		}

		public int TargetChannels
		{
			get
			{
				return _TargetChannels;
			}
		}

		public bool Write(AudioBuffer buffer)
		{
			// The buffer is converted in place; afterwards its Data, Index and Length describe
			// audio at the target rate and channel count.
			if (!Resampler.ResampleAndConvert(buffer, _Resampler, _Channels, _TargetChannels))
			{
				return false;
			}

			// A copy is stored so the caller may reuse the frame's array after Write returns.
			_Ring[_WriteIndex].Put(BitAssistant.SubArray(buffer.Data, buffer.Index, buffer.Length));

			_WriteIndex++;
			if (_WriteIndex == _Ring.Length)
			{
				_WriteIndex = 0;
			}

			return true;
		}

		public byte[] Read()
		{
			// Read always advances, even past an empty slot, so the reader stays in step with the
			// writer's packet cadence.
			byte[] data = _Ring[_ReadIndex].Get();

			_ReadIndex++;
			if (_ReadIndex == _Ring.Length)
			{
				_ReadIndex = 0;
			}

			return data;
		}
	}

	/// <summary>
	/// A basic audio mixer that can be used to mix multiple
	/// sources of audio before encoding. For best results,
	/// all sources should already by at the expected clock
	/// rate and channels.
	/// </summary>
	public class AudioMixer
	{
		private int _ClockRate;
		private int _Channels;
		private int _PacketTime;
		private bool ThreadActive;
		private VALMEBEX.ManagedThread LoopThread;
		private object ThreadActiveLock = new object();

		private Dictionary<string, AudioMixerSource> _Sources = new Dictionary<string, AudioMixerSource>();
		private object _SourcesLock = new object();

		/// <summary>
		/// Creates an audio mixer.
		/// </summary>
		public AudioMixer(int clockRate, int channels, int packetTime)
		{
			_ClockRate = clockRate;
			_Channels = channels;
			_PacketTime = packetTime;
		}

		/// <summary>
		/// The expected clock rate of mixed frames.
		/// </summary>
		public int ClockRate
		{
			get
			{
				return _ClockRate;
			}
		}

		/// <summary>
		/// The expected channel count of mixed frames.
		/// </summary>
		public int Channels
		{
			get
			{
				return _Channels;
			}
		}

		/// <summary>
		/// The packet time of mixed frames.
		/// </summary>
		public int PacketTime
		{
			get
			{
				return _PacketTime;
			}
		}

		/// <summary>
		/// The number of added sources.
		/// </summary>
		public int SourcesCount
		{
			get
			{
				lock (_SourcesLock)
				{
					return _Sources.Count;
				}
			}
		}

		/// <summary>
		/// Occurs when an audio frame is recevied from the mixer.
		/// </summary>
		public event SingleAction<AudioBuffer> OnFrame;

		/// <summary>
		/// Starts the mixer.
		/// </summary>
		/// <returns>True when the mixer is started.</returns>
		public bool Start()
		{
			VALMEBEX.ManagedThread thread;
			lock (ThreadActiveLock)
			{
				if (ThreadActive)
				{
					return false;
				}
				ThreadActive = true;
				thread = LoopThread = new VALMEBEX.ManagedThread(Loop);
			}

			thread.IsBackground = true;
			thread.Start();

			VALMEBEX.Log.Info("Started audio mixer.");
			return true;
		}

		/// <summary>
		/// Stops the mixer.
		/// </summary>
		/// <returns>True when the mixer is stopped.</returns>
		public bool Stop()
		{
			lock (ThreadActiveLock)
			{
				if (!ThreadActive)
				{
					return false;
				}
				// Only the flag is cleared; the loop notices it and exits after its current sleep,
				// and a Start before then does not revive it, as a new loop thread takes its place.
				ThreadActive = false;
			}

			VALMEBEX.Log.Info("Stopped audio mixer.");
			return true;
		}

		private void Loop(VALMEBEX.ManagedThread thread)
		{
			// create mix, capture buffer, and stopwatch
			var mix = new byte[(int)(_ClockRate * _Channels * 2 * (_PacketTime / 1000d))];
			var stopwatch = new VALMEBEX.ManagedStopwatch();
			stopwatch.Start();

			long time = 0;
			double tickInMs = 1000.0d / VALMEBEX.ManagedStopwatch.Frequency;

			// start thread
			while (ThreadActive && LoopThread == thread)
			{
				// figure out current time
				double currentMs = stopwatch.ElapsedTicks * tickInMs;
				// Catch-up: one frame is produced per elapsed packet time, so after a long sleep
				// several frames are raised back to back.
				while (time < currentMs)
				{
					// get all the sources
					List<AudioMixerSource> sources = new List<AudioMixerSource>();
					lock (_SourcesLock)
					{
						foreach (var source in _Sources.Values)
						{
							sources.Add(source);
						}
					}

					// mix the sources
					VALMEBEX.BitAssistant.Set(mix, 0, mix.Length, 0);
					foreach (var source in sources)
					{
						byte[] buffer = source.Read();
						if (buffer != null)
						{
							// Samples are 16-bit little-endian; sums are clipped to the sample range.
							for (int i = 0; i + 1 < mix.Length && i + 1 < buffer.Length; i += 2)
							{
								int sum = (short)(mix[i] | (mix[i + 1] << 8)) + (short)(buffer[i] | (buffer[i + 1] << 8));
								sum = MathAssistant.Max(MathAssistant.Min(sum, short.MaxValue), short.MinValue);
								mix[i] = (byte)sum;
								mix[i + 1] = (byte)(sum >> 8);
							}
						}
					}

					// raise frame
					var onFrame = OnFrame;
					if (onFrame != null)
					{
						onFrame(new AudioBuffer(mix, 0, mix.Length));
					}

					// next
					time += _PacketTime;
				}

				// wait
				VALMEBEX.ManagedThread.Sleep(_PacketTime);
			}

			// stop stopwatch
			stopwatch.Stop();
		}

		/// <summary>
		/// Adds a source for audio frames.
		/// <param name="sourceId">The source ID to add.</param>
		/// <param name="clockRate">The source clock rate.</param>
		/// <param name="channels">The source channels.</param>
		/// <returns>True if the source is successfully added.</returns>
		/// </summary>
		public bool AddSource(string sourceId, int clockRate, int channels)
		{
			lock (_SourcesLock)
			{
				if (!_Sources.ContainsKey(sourceId))
				{
					// Each source converts its frames to the mixer's own clock rate and channel
					// count.
					_Sources.Add(sourceId, new AudioMixerSource(clockRate, channels, ClockRate, Channels));
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes a source from the mixer.
		/// <param name="sourceId">The source ID to remove.</param>
		/// <returns>True if the source is successfully removed.</returns>
		/// </summary>
		public bool RemoveSource(string sourceId)
		{
			lock (_SourcesLock)
			{
				return _Sources.Remove(sourceId);
			}
		}

		/// <summary>
		/// Adds an audio frame to the mixer. The frame will be resampled
		/// and converted to the mixer clock rate and channel count.
		/// </summary>
		/// <param name="sourceId">The source ID of the frame to add.</param>
		/// <param name="frame">The frame to add to the mixer.</param>
		/// <returns>True if the frame is successfully added.</returns>
		public bool AddSourceFrame(string sourceId, AudioBuffer frame)
		{
			AudioMixerSource source = null;
			lock (_SourcesLock)
			{
				if (!_Sources.TryGetValue(sourceId, out source))
				{
					source = null;
					return false;
				}
			}

			if (source.Write(frame))
			{
				return true;
			}
			else
			{
				Log.Error(string.Format("Could not resample audio buffer for {0} in audio mixer.", sourceId));
				return false;
			}
		}
	}
}
