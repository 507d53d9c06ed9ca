namespace VALMEBEX.IceLink.L16 {
    /// <summary>
    /// Representation of linear PCM (pulse-code modulation), 
    /// 16-bit signed big-endian network native format encoded audio (<see cref="AudioFormat.L16Name" />).
    /// </summary>
    /// <remarks>
    /// Network native means that on little-endian architectures the most significant 
    /// byte will be sent first, instead of the native, least significant byte being sent first.
    /// The <see href="http://tools.ietf.org/html/rfc1890">Ancillary RTP Profiles</see> mandates this.
    /// </remarks>
    public class Format : AudioFormat {
        /// <summary>
        /// Number of bits per byte.
        /// </summary>
        private const int _BitsPerByte = 8;

        /// <summary>
        /// Number of bits per kilobit.
        /// </summary>
        private const int _BitsPerKilobit = 1000;

        /// <summary>
        /// Gets the default clock rate.
        /// </summary>
        public static int DefaultClockRate {
            // Used by DefaultConfig together with DefaultChannelCount, so a parameterless Format,
            // Encoder, Packetizer or Depacketizer runs at this rate.
            get { return 48000; }
        }
        /// <summary>
        /// Gets the default channel count.
        /// </summary>
        public static int DefaultChannelCount {
            get { return 2; }
        }
        /// <summary>
        /// Gets the default config.
        /// </summary>
        public static AudioConfig DefaultConfig {
            // A new AudioConfig is built on every read rather than one shared instance being
            // returned.
            get { return new AudioConfig(DefaultClockRate, DefaultChannelCount); }
        }

        /// <summary>
        /// Gets the minimum bitrate.
        /// </summary>
        public override int MinBitrate {
            get { return FixedBitrate; }
        }
        /// <summary>
        /// Gets the maximum bitrate.
        /// </summary>
        public override int MaxBitrate {
            get { return FixedBitrate; }
        }

        /// <summary>
        /// Gets the fixed bitrate.
        /// </summary>
        private int FixedBitrate {
            // Two bytes per sample per channel. For example, 48000 Hz stereo gives 48000 * 2 * 2 *
            // 8 / 1000 = 1536 kbps. Integer division truncates any fractional kilobit.
            get { return Config.ClockRate * Config.ChannelCount * 2 * _BitsPerByte / _BitsPerKilobit; }
        }

        /// <summary>
        /// Initializes a new instance of the L16.Format class.
        /// </summary>
        public Format()
            : this(DefaultConfig) { }
		/// <summary>
		/// Initializes a new instance of the L16.Format class.
		/// </summary>
		public Format(AudioConfig config)
            : this(config.ClockRate, config.ChannelCount) { }
        /// <summary>
        /// Initializes a new instance of the L16.Format class.
        /// </summary>
        public Format(int clockRate, int channelCount)
            : base(AudioFormat.L16Name, clockRate, channelCount) {
            // Uncompressed audio has one bitrate for a given config, so MinBitrate and MaxBitrate
            // both return FixedBitrate.
            IsFixedBitrate = true;
        }
    }
}
