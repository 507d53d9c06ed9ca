using System;
using System.Text;

namespace VALMEBEX.IceLink.L16 {
    /// <summary>
    /// Object that decodes a stream of linear PCM (pulse-code modulation), 
    /// 16-bit signed big-endian network native format encoded audio (<see cref="AudioFormat.L16Name" />) 
    /// into a stream of uncompressed 16-bit signed little-endian bit depth audio 
    /// (typically 16-bit signed little-endian, which is <see cref="AudioFormat.PcmName" />).
    /// </summary>
    /// <remarks>
    /// Network native format means that on little-endian architectures the most significant 
    /// byte will be sent first, instead of the native, least significant byte being sent first.
    /// The <see href="http://tools.ietf.org/html/rfc1890">Ancillary RTP Profiles</see> mandates this.
    /// </remarks>
    /// <example>
    /// This example shows how to decode some encoded audio.
    /// <code>
    /// var source = new TestAudioSource(10);
    /// var encoder = new L16.Encoder();
    /// var depacketizer = new L16.Depacketizer();
    /// var decoder = new L16.Decoder();
    /// source.Input = encoder;
    /// encoder.Input = depacketizer;
    /// depacketizer.Input = decoder;
    /// decoder.Output = audioOutput;
    /// </code>
    /// </example>
    public class Decoder : AudioDecoder {
        private VALMEBEX.IceLink.SoundReframerContext SoundReframerContext { get; set; }
        
        /// <summary>
        /// Gets the label.
        /// </summary>
        public override string Label {
            get { return "PCM Uncompressed (L16) Decoder"; }
        }

        /// <summary>
        /// Initializes a new instance of the L16.Decoder class.
        /// </summary>
        public Decoder()
            : this(new L16.Format().Config) { }
        /// <summary>
        /// Initializes a new instance of the L16.Decoder class.
        /// </summary>
        public Decoder(AudioConfig config)
            : base(new L16.Format(config), new Pcm.Format(config)) {

            //setup reframer
            SoundReframerContext = new SoundReframerContext(-1, config);
            SoundReframerContext.OnFrame += (frame) => {
                RaiseFrame(frame);
            };
        }
        /// <summary>
        /// Initializes a new instance of the L16.Decoder class.
        /// </summary>
        public Decoder(IAudioOutput input)
            : this(input.Config) {
            AddInput(input);
        }

        /// <summary>
        /// Method that is called to process the frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) {
            DataBuffer inputData = inputBuffer.DataBuffer.Keep();
            try {
                //set endianness
                inputData.LittleEndian = OutputFormat.LittleEndian;

                //reframe the data
                SoundReframerContext.ProcessFrame(frame, new AudioBuffer(inputData, OutputFormat));
            }
            finally {
                inputData.Free();
            }
        }
        /// <summary>
        /// Method that is called to destroy this instance.
        /// </summary>
        protected override void DoDestroy() {
            //Do nothing.
        }
    }
}
