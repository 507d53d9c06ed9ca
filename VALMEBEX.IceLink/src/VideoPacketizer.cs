using VALMEBEX;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A video packetizer.
    /// </summary>
    public abstract class VideoPacketizer : VideoPipe
    {
        private static VideoFormat CloneFormat(VideoFormat format, bool isPacketized)
        {
            VideoFormat clone = format.Clone();
            clone.IsPacketized = isPacketized;
            return clone;
        }

        private static VideoFormat PrepareInputFormat(VideoFormat format)
        {
            // The formats are cloned so that setting IsPacketized never changes the caller's
            // format object. The input side is marked unpacketized and the output side packetized.
            return (format != null) ? CloneFormat(format, false) : null;
        }

        private static VideoFormat PrepareOutputFormat(VideoFormat format)
        {
            return (format != null) ? CloneFormat(format, true) : null;
        }

        private AtomicLong _FramesSent = new AtomicLong();

        /// <summary>
        /// Constructs a {@link VideoPacketizer}.
        /// </summary>
        public VideoPacketizer(VideoFormat format)
            : this(format, format)
        {
        }

        /// <summary>
        /// Constructs a {@link VideoPacketizer}.
        /// </summary>
        public VideoPacketizer(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(PrepareInputFormat(inputFormat), PrepareOutputFormat(outputFormat))
        {
        }

        /// <summary>
        /// Constructs a {@link VideoPacketizer}.
        /// </summary>
        public VideoPacketizer(IVideoOutput input)
            : base(PrepareInputFormat(input.OutputFormat), PrepareOutputFormat(input.OutputFormat))
        {
            // The input is added only after the base constructor has set up both formats from its
            // output format. A null input throws before any of that runs.
            AddInput(input);
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        protected override bool AllowDiagnosticTimer
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        protected override bool CanPauseBitrate
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// <inheritDoc />
        /// </summary>
        public override bool ProcessFrame(VideoFrame frame)
        {
            // Counts every frame offered, whether or not the base pipe goes on to process it.
            _FramesSent.Increment();

            return base.ProcessFrame(frame);
        }

        /// <summary>
        /// The number of frames sent.
        /// </summary>
        public long FramesSent {
		    get {
			    return _FramesSent.Value;
            }
        }

        /// <summary>
        /// Processes track stats from the output.
        /// </summary>
        /// <param name="trackStats">The track stats to process.</param>
        protected override void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats) {
		    base.DoProcessTrackStatsFromOutput(trackStats);

		    // Overwrites any FramesSent value set by the base with this packetizer's own count.
		    trackStats.FramesSent = FramesSent;
        }
    }
}
