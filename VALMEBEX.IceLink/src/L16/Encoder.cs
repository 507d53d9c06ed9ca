using System;
using System.Text;

namespace VALMEBEX.IceLink.L16 {
    /// <summary>
    /// Object that encodes a stream of uncompressed 16-bit signed little-endian
    /// bit depth audio (typically 16-bit signed little-endian, which is <see cref="AudioFormat.PcmName" />) 
    /// into linear PCM (pulse-code modulation), 16-bit signed big-endian network native format encoded audio 
    /// (<see cref="AudioFormat.L16Name" />).
    /// </summary>
    /// <remarks>
    /// Network native means that on little-endian architectures the most significant 
    /// byte will be sent first, instead of the native, least significant byte being sent first.
    /// The <see href="http://tools.ietf.org/html/rfc1890">Ancillary RTP Profiles</see> mandates this.
    /// 
    /// To improve the chance of smooth transimission of encoded audio, it is typically 
    /// a good idea to insert a packetizer after an encoder. This has the effect of avoiding 
    /// IP fragmentation. For L16, you can use the <see cref="VALMEBEX.IceLink.L16.Packetizer" /> 
    /// object. This splits the audio frame into one or more chunks that will fit the 
    /// specified maximum transmission unit (which defaults to <see cref="StunMessage.PathMtuDefault" />).
    /// </remarks>
    /// <example>
    ///  This example shows how to encode some encoded audio.
    /// <code language="csharp">
    /// var source = new TestAudioSource(10);
    /// var encoder = new L16.Encoder();
    /// var depacketizer = new L16.Depacketizer();
    /// source.Input = encoder;
    /// encoder.Input = depacketizer;
    /// depacketizer.Output = audioOutput;
    /// </code>
    /// </example>
    public class Encoder : AudioEncoder {
        #region Fields

        internal int PreferredFrameLength { get; set; }
        private ManagedConcurrentStack<DataBuffer> ReframeStack { get; set; }
        private ManagedConcurrentQueue<DataBuffer> ReframeQueue { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the label.
        /// </summary>
        public override string Label {
            get { return "PCM Uncompressed (L16) Encoder"; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the L16.Encoder class.
        /// </summary>
        public Encoder()
            : this(new L16.Format().Config) { }
        /// <summary>
        /// Initializes a new instance of the L16.Encoder class.
        /// </summary>
        public Encoder(AudioConfig config) 
            : base(new Pcm.Format(config), new Format(config)) {

            //Setup
            PreferredFrameLength = 1000;
            ReframeStack = new ManagedConcurrentStack<DataBuffer>();
            ReframeQueue = new ManagedConcurrentQueue<DataBuffer>();

            //These properties cannot be changed, so we can set them once in the constructor.
            TargetBitrate = OutputFormat.MaxBitrate;
            Bitrate = OutputFormat.MaxBitrate;
        }
        /// <summary>
        /// Initializes a new instance of the L16.Encoder class.
        /// </summary>
        public Encoder(IAudioOutput input)
            : this(input.Config) {
            AddInput(input);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Method that is called to process the frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) {
            DataBuffer inputData = inputBuffer.DataBuffer.Keep();
            try {
                Split(inputData);
                Raise(frame);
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

        private void Split(DataBuffer dataBuffer) {

            //push the data buffer to an evaluation stack for potential further splitting
            ReframeStack.Push(dataBuffer);

            //pop and evaluate
            while (ReframeStack.TryPop(out dataBuffer)) {

                //split if too big
                if (dataBuffer.Length > PreferredFrameLength) {
                    int splitBufferSize = dataBuffer.Length / 2;
                    DataBuffer left = dataBuffer.Subset(0, splitBufferSize);
                    DataBuffer right = dataBuffer.Subset(splitBufferSize, dataBuffer.Length - splitBufferSize);

                    //set endianness
                    left.LittleEndian = OutputFormat.LittleEndian;
                    right.LittleEndian = OutputFormat.LittleEndian;

                    //push the new buffers on the evaluation stack
                    ReframeStack.Push(right);
                    ReframeStack.Push(left);
                }
                //we are done, move to the broadcast queue
                else {
                    DataBuffer whole = dataBuffer.Subset(0, dataBuffer.Length);
                    whole.LittleEndian = OutputFormat.LittleEndian;
                    ReframeQueue.Enqueue(whole);
                }
            }
        }
        private void Raise(AudioFrame originalFrame) {
            long currentTimestamp = originalFrame.Timestamp;

            DataBuffer dataBuffer = null;
            while (ReframeQueue.TryDequeue(out dataBuffer)) {
                //create new buffer with the output format
                AudioBuffer audioBuffer = new AudioBuffer(dataBuffer, OutputFormat);

                //reframe the data
                AudioFrame frame = new AudioFrame(-1, audioBuffer) { Timestamp = currentTimestamp };
                RaiseFrame(frame);

                //get delta for next frame
                currentTimestamp += SoundUtility.CalculateTimestampDeltaFromDataLength(dataBuffer.Length, Config.ChannelCount);
            }
        }

        #endregion
    }
}
