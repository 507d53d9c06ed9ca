namespace VALMEBEX.IceLink.Pcm
{
    /// <summary>
    /// Represents a packetizer that can encode raw audio buffers into PCM payloads.
    /// </summary>
    public class Packetizer
        : BasicAudioPacketizer
    {
        /// <summary>
        /// Initializes a new packetizer with known raw PCM sample rate and channel information.
        /// <para>This instance will be ready to encode upon construction. No audio inputs are added by default.</para>
        /// </summary>
        /// <param name="config">Raw PCM sample rate and channel information.</param>
        public Packetizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Initializes a new packetizer that is an audio output to another IAudioOutput.
        /// <para>This instance will be ready to encode upon construction. Takes raw PCM sample rate and channel count from the input, and adds itself as an audio output.</para>
        /// </summary>
        /// <param name="input">The input.</param>
        public Packetizer(IAudioOutput input)
            : this(input.Config)
        {
            // The chained constructor first builds the format from the input's config, so the
            // encoder's rate and channel count always match the input it is then attached to.
            AddInput(input);
        }
    }
}
