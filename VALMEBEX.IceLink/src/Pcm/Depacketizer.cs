namespace VALMEBEX.IceLink.Pcm
{
    /// <summary>
    /// Represents a depacketizer that can decode PCM payloads into raw audio buffers.
    /// </summary>
    public class Depacketizer
        : BasicAudioDepacketizer
    {
        /// <summary>
        /// Initializes a new depacketizer with raw PCM sample rate and channel information.
        /// <para>This instance will be ready to decode. No audio outputs are added.</para>
        /// </summary>
        /// <param name="config">Raw PCM sample rate and channel information.</param>
        public Depacketizer(AudioConfig config)
            : base(new Pcm.Format(config))
        {
        }

        /// <summary>
        /// Initializes a new depacketizer that is an audio output to another IAudioOutput.
        /// <para>This instance will be ready to decode. Takes raw PCM sample rate and channel count from the input, and adds itself as an audio output.</para>
        /// </summary>
        /// <param name="input">The input.</param>
        public Depacketizer(IAudioOutput input)
            : this(input.Config)
        {
            // This runs after the format is built from the input's config, so the sample rate and
            // channel count always match the input this depacketizer is attached to.
            AddInput(input);
        }
    }
}
