using System;
using System.Text;

namespace VALMEBEX.IceLink.L16 {
    /// <summary>
    /// Object that packetizes a linear PCM (pulse-code modulation), 
    /// 16-bit signed big-endian network native format encoded audio stream (<see cref="AudioFormat.L16Name" />) 
    /// into a network format encoded audio stream. 
    /// </summary>
    /// <remarks>
    /// Network native format means that on little-endian architectures the most significant 
    /// byte will be sent first, instead of the native, least significant byte being sent first.
    /// The <see href="http://tools.ietf.org/html/rfc1890">Ancillary RTP Profiles</see> mandates this.
    /// Because no packetization is needed, the input stream is simply returned unaltered.
    /// </remarks>
    /// <example>
    ///  This example shows how to packetize some encoded audio.
    /// <code language="csharp">
    /// var source = new TestAudioSource(10);
    /// var encoder = new L16.Encoder();
    /// var packetizer = new L16.Packetizer();
    /// source.Input = encoder;
    /// encoder.Input = packetizer;
    /// packetizer.Output = audioOutput;
    /// </code>
    /// </example>
    public class Packetizer : BasicAudioPacketizer {
        /// <summary>
        /// Initializes a new instance of the L16.Packetizer class.
        /// </summary>
        public Packetizer()
            : this(Format.DefaultConfig) { }
        /// <summary>
        /// Initializes a new instance of the L16.Packetizer class.
        /// </summary>
		public Packetizer(AudioConfig config)
			: base(new Format(config)) { }
		/// <summary>
		/// Initializes a new instance of the L16.Packetizer class.
		/// </summary>
		public Packetizer(IAudioOutput input)
			: this(input.Config) {
			AddInput(input);
		}
	}
}
