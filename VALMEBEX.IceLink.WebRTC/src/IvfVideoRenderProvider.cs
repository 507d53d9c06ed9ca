using System;
using VALMEBEX;

namespace VALMEBEX.IceLink.WebRTC
{
    /// <summary>
    /// Renders video frames to an IVF file.
    /// </summary>
    public class IvfVideoRenderProvider : VideoRenderProvider
    {
        private VideoCodec _Codec;
        private IvfVideoRecorder _Recorder;

        /// <summary>
        /// Initializes a new instance of the <see cref="IvfVideoRenderProvider"/> class.
        /// </summary>
        /// <param name="path">The path of the file to write.</param>
        /// <param name="codec">The codec to use.</param>
        public IvfVideoRenderProvider(string path, VideoCodec codec) {
            // The recorder below reads the codec's encoding name and clock rate, so an
            // uninitialized codec is rejected before any file setup happens.
            if (!codec.Initialized)
            {
                throw new Exception("Codec must be initialized first (VideoCodec.Initialize).");
            }
            this._Codec = codec;
            // Timestamps passed to Write are taken to be in units of this clock rate.
            this._Recorder = new IvfVideoRecorder(path, codec.EncodingName, codec.ClockRate);
        }

        /// <summary>
        /// Gets the codec.
        /// </summary>
        /// <value>The codec.</value>
        public VideoCodec Codec {
            get { return _Codec; }
        }

        /// <summary>
        /// Gets the IVF video recorder.
        /// </summary>
        /// <value>The IVF video recorder.</value>
        public IvfVideoRecorder Recorder {
            get { return _Recorder; }
        }

        /// <summary>
        /// Initializes the provider.
        /// </summary>
        /// <param name="renderArgs">The render settings.</param>
        public override void Initialize(VideoRenderInitializeArgs renderArgs) {
            // The file is opened here rather than in the constructor, so nothing is written until
            // rendering starts.
            _Recorder.Open();
        }

        /// <summary>
        /// Renders a frame to the file.
        /// </summary>
        /// <param name="frame">The frame.</param>
        public override void Render(VideoBuffer frame) {
            var ivpBody = frame.Encode(this.Codec);
            // Encode may return null for a frame, for example when the codec has no output yet;
            // such frames are skipped and nothing is written.
            if (ivpBody != null) {
                _Recorder.Write(ivpBody, frame.Width, frame.Height, frame.PresentationTimestamp);
            }
        }

        /// <summary>
        /// Tears down the provider.
        /// </summary>
        public override void Destroy() {
            // Closing here ends the file; frames rendered after Destroy are not recorded.
            _Recorder.Close();
        }

        /// <summary>
        /// Gets the control that hosts this control, if any.
        /// </summary>
        /// <returns>The control that hosts this control.</returns>
        public override object GetControl()
        {
            // Nothing is drawn on screen, so there is no hosting control.
            return null;
        }
    }
}
