using System;
using System.Text;

namespace VALMEBEX.IceLink.L16 {
    /// <summary>
    /// Object that depacketizes a linear PCM (pulse-code modulation), 
    /// 16-bit signed big-endian network native format encoded audio stream (<see cref="AudioFormat.L16Name" />) 
    /// into a network format encoded audio stream. 
    /// </summary>
    /// <remarks>
    /// Network native format means that on little-endian architectures the most significant 
    /// byte will be sent first, instead of the native, least significant byte being sent first.
    /// The <see href="http://tools.ietf.org/html/rfc1890">Ancillary RTP Profiles</see> mandates this.
    /// Because no packetization is needed, the input stream is simply returned unaltered 
    /// and no output is produced.
    /// </remarks>
    /// <example>
    /// This example shows how to depacketize some encoded audio.
    /// <code>
    /// var source = new TestAudioSource(10);
    /// var encoder = new L16.Encoder();
    /// var depacketizer = new L16.Depacketizer();
    /// source.Input = encoder;
    /// encoder.Input = depacketizer;
    /// depacketizer.Output = audioOutput;
    /// </code>
    /// </example>
    public class Depacketizer : BasicAudioDepacketizer {
        /// <summary>
        /// Initializes a new instance of the L16.Depacketizer class.
        /// </summary>
        public Depacketizer()
            : this(Format.DefaultConfig) { }
        /// <summary>
        /// Initializes a new instance of the L16.Depacketizer class.
        /// </summary>
        public Depacketizer(AudioConfig config)
            : base(new L16.Format(config)) { }
        /// <summary>
        /// Initializes a new instance of the L16.Depacketizer class.
        /// </summary>
        public Depacketizer(IAudioOutput input)
            : this(input.Config) {
            AddInput(input);
        }
    }
}
