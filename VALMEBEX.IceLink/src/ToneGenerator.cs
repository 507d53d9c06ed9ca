namespace VALMEBEX.IceLink
{
	/// <summary>
	/// Provides methods for generating audio tones.
	/// </summary>


	internal class ToneGenerator
	{
		private readonly double _Angle;
		/// <summary>
		/// The counter is kept across calls, so consecutive buffers continue the wave without a
		/// phase jump.
		/// </summary>
		private long _SignalCounter;

		private static readonly IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(FakeAudioSource));

		/// <summary>
		/// Gets the audio config associated with the tone generator.
		/// </summary>
		public AudioConfig Config { get; private set; }

		/// <summary>
		/// The frequency of the tone.
		/// </summary>
		public float Frequency { get; private set; }

		/// <summary>
		/// The amplitude of the tone. This represents the peak in a sound wave.
		/// </summary>
		public int Amplitude { get; private set; }

		/// <summary>
		/// Creates a new instance of the tone generator.
		/// </summary>
		/// <param name="config">The audio config.</param>
		public ToneGenerator(AudioConfig config)
			: this(config, 440f)
		{

		}

		/// <summary>
		/// Creates a new instance of the tone generator.
		/// </summary>
		/// <param name="config">The audio format.</param>
		/// <param name="frequency">The frequency of the tone.</param>
		public ToneGenerator(AudioConfig config, float frequency)
			: this(config, frequency, 16384)
		{

		}

		/// <summary>
		/// Creates a new instance of the tone generator.
		/// </summary>
		/// <param name="config">The audio config.</param>
		/// <param name="frequency">The frequency of the tone.</param>
		/// <param name="amplitude">The amplitude of the tone.</param>
		public ToneGenerator(AudioConfig config, float frequency, int amplitude)
		{
			Config = config;
			Frequency = frequency;
			// Amplitude scales a sine in -1..1 and is cast to short, so values above 32767 do not
			// fit. The default 16384 is about half of full scale.
			Amplitude = amplitude;
			// Phase step in radians per sample. For example, 440 Hz at a clock rate of 48000 gives
			// 2π·440/48000 ≈ 0.0576.
			_Angle = (2d * MathAssistant.Pi * Frequency) / Config.ClockRate;
		}

		/// <summary>
		/// Creates a short wave (in pcm16) with the specified config and frequency.
		/// </summary>
		/// <param name="duration">The duration in milliseconds.</param>
		/// <returns></returns>
		public DataBuffer CreateBuffer(int duration)
		{
			return CreateBuffer(duration, false);
		}

		/// <summary>
		/// Creates a short wave.
		/// </summary>
		/// <param name="duration">The duration in milliseconds.</param>
		/// <param name="useDataBufferPool">Whether to use <see cref="DataBufferPool">DataBufferPool</see> to fetch or alocate a new <see cref="DataBuffer">DataBuffer</see>.</param>
		/// <returns>The wave as a set of buffers.</returns>
		public DataBuffer CreateBuffer(int duration, bool useDataBufferPool)
		{
			var length = SoundUtility.CalculateDataLength(duration, Config);
            var db = useDataBufferPool ? _DataBufferPool.Take(length, true) : DataBuffer.Allocate(length, true);
			uint pos = 0;
			// Integer samples per channel. For example, 48000 Hz for 20 ms gives 960 samples; with
			// 2 channels that writes 960·2·2 = 3840 bytes.
			var samples = Config.ClockRate * duration / 1000;
			//for each sample of the period
			for (var n = 0; n < samples; ++n)
			{
				//value to write
				var value = (short)(Amplitude * MathAssistant.Sin(_Angle * _SignalCounter));
				_SignalCounter++;
				//if we're at the end of the range, start over
				if (_SignalCounter >= long.MaxValue)
				{
					// Wraps to zero before the counter can overflow.
					_SignalCounter = 0;
				}
				//write the value to each channel
				for (var i = 0; i < Config.ChannelCount; ++i)
				{
					// Channels are interleaved, and each channel gets the same 16-bit value.
					db.Write16(value, (int)pos);
					pos += 2;
				}
			}
			return db;
		}
	}
}
