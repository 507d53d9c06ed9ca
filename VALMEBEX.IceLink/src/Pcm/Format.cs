namespace VALMEBEX.IceLink.Pcm
{
    /// <summary>
    /// Represents the properties of raw PCM buffers.
    /// </summary>
    public class Format
        : AudioFormat
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="config">Raw PCM sample rates and channel information.</param>
        public Format(AudioConfig config)
            : this(config.ClockRate, config.ChannelCount)
        {
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="clockRate">Raw PCM sample rate in Hz.</param>
        /// <param name="channelCount">Raw PCM channel count.</param>
        public Format(int clockRate, int channelCount)
            : base(PcmName, clockRate, channelCount)
        {
            // Raw PCM is uncompressed, so its bitrate follows from the clock rate and channel
            // count alone.
            IsFixedBitrate = true;
            // Samples in these buffers are treated as little-endian.
            LittleEndian = true;
        }
    }
}
