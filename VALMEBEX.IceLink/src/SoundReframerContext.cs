/*
 * Cuts a PCM audio stream into frames of one fixed duration and stamps each output frame from a
 * running end position. ProcessFrame first fills in missing timestamps through AutoTimestamp, pads
 * any timestamp gap with silence in the pending buffer, then either passes the frame straight
 * through or copies its bytes into the pending buffer, raising OnFrame each time that buffer
 * fills. _EndTimestamp and _EndSystemTimestamp mark where the data handled so far ends, and they
 * advance after every input frame. Frames must be passed in stream order, because each call builds
 * on the state the previous call left.
 */
namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A context performing the reframing.
    /// </summary>
    public class SoundReframerContext
    {
        private static ILog _log = Log.GetLogger(typeof(SoundReframerContext));
        /// <summary>
        /// Output frames get a copy from this pool, and the copy is freed once OnFrame returns.
        /// </summary>
        private static readonly IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(SoundReframerContext));

        /// <summary>
        /// The output frame duration.
        /// </summary>
        public int FrameDuration
        {
            get;
            private set;
        }

        /// <summary>
        /// The output config.
        /// </summary>
        public AudioConfig Config
        {
            get;
            private set;
        }

        /// <summary>
        /// Disable timestamp resets.
        /// </summary>
        public bool DisableTimestampReset
        {
            get;
            set;
        }

        /// <summary>
        /// Milliseconds the auto timestamp may fall behind the wall clock before AutoTimestamp
        /// resynchronises it.
        /// </summary>
        private int _TimestampResetInterval = 1000;
        
        /// <summary>
        /// Sets the timestamp reset interval.
        /// </summary>
        public int TimestampResetInterval
        {
            get
            {
                return _TimestampResetInterval;
            }
            set
            {
                _TimestampResetInterval = value;
            }
        }
        
        /// <summary>
        /// Forces a timestamp reset on the next frame.
        /// </summary>
        public bool ForceTimestampReset
        {
            get;
            set;
        }

        /// <summary>
        /// Holds exactly one output frame of bytes; a full buffer means a frame is ready to emit.
        /// </summary>
        private DataBuffer _PendingData;
        /// <summary>
        /// Count of filled bytes in _PendingData; it goes back to 0 after each emitted frame.
        /// </summary>
        private int _PendingDataOffset;
        /// <summary>
        /// The frame deltas are set in the constructor; the -1 values on the other fields mean "not
        /// known yet", for example _EndTimestamp stays -1 until the first frame.
        /// </summary>
        private int _FrameDataLength = -1;
        private int _FrameTimestampDelta = -1;
        private int _FrameSystemTimestampDelta = -1;
        private long _EndTimestamp = -1;
        private long _EndSystemTimestamp = -1;
        /// <summary>
        /// Never cleared once set, so every later frame is auto-timestamped even if it carries its
        /// own timestamp.
        /// </summary>
        private bool _AutoTimestamping;
        private long _AutoBaseSystemTimestamp = -1;
        private long _AutoBaseTimestamp = -1;
        private long _NextAutoTimestamp;
        /// <summary>
        /// Last timestamp AutoTimestamp handed out, unwrapped; resets step past it so timestamps
        /// never repeat or go backward.
        /// </summary>
        private long _LastAutoTimestamp = -1;
        private bool _TimestampWarned;

        /// <summary>
        /// Raised when a new frame is processed.
        /// </summary>
        public event Action1<AudioFrame> OnFrame;
        
        /// <summary>
        /// Creates a reframing context.
        /// </summary>
        /// <param name="frameDuration">The desired frame duration (in milliseconds).</param>
        /// <param name="config">The output configuration.</param>
        public SoundReframerContext(int frameDuration, AudioConfig config)
        {
            // Non-positive durations fall back to 20 ms.
            if (frameDuration <= 0)
            {
                frameDuration = 20;
            }
            FrameDuration = frameDuration;
            Config = config;

            // Bytes per output frame for 16-bit samples, for example 48000 Hz stereo at 20 ms
            // gives 48000*2*2*20/1000 = 3840; integer division truncates rates that do not divide
            // evenly.
            _FrameDataLength = (Config.ClockRate * Config.ChannelCount * 2 /* bytes */ * FrameDuration) / (int)Constants.MillisecondsPerSecond;
            // Timestamp units per frame, for example 20*48000/1000 = 960; the system delta is the
            // same duration in stopwatch ticks.
            _FrameTimestampDelta = FrameDuration * Config.ClockRate / (int)Constants.MillisecondsPerSecond;
            _FrameSystemTimestampDelta = FrameDuration * Constants.TicksPerMillisecond;

            _PendingData = DataBuffer.Allocate((int)_FrameDataLength, true);
        }

        /// <summary>
        /// Process an audio frame.
        /// </summary>
        /// <param name="frame">The input frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        public void ProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // get input
            var inputDataBuffer = inputBuffer.DataBuffer;
            // Input duration in timestamp units, derived from its byte length and channel count.
            var inputTimestampDelta = SoundUtility.CalculateTimestampDeltaFromDataLength((int)inputDataBuffer.Length, Config.ChannelCount);

            // timestamp
            if (frame.Timestamp == -1 || _AutoTimestamping)
            {
                // Once auto-timestamping has started, it replaces even timestamps supplied on the
                // frame.
                frame.Timestamp = AutoTimestamp(inputTimestampDelta);

                // The first auto timestamp pairs with _AutoBaseSystemTimestamp, set on the first
                // AutoTimestamp call, as the base for deriving system timestamps.
                if (_AutoBaseTimestamp == -1)
                {
                    _AutoBaseTimestamp = frame.Timestamp;
                }

                frame.SystemTimestamp = MediaFrame<AudioBuffer, AudioBufferCollection, AudioFormat, AudioFrame>.CalculateSystemTimestamp(_AutoBaseSystemTimestamp, frame.Timestamp, Config.ClockRate, _AutoBaseTimestamp);

                // Logged only once per context.
                if (!_TimestampWarned)
                {
                    _TimestampWarned = true;
                    _log.Debug("Audio frames are being processed without timestamps. This can result in unexpected delay and synchronization issues with remote playback. Enabling auto-timestamping in an attempt to compensate.");
                }
            }

            // The first frame seeds the running end position; a missing system timestamp is
            // replaced by the current stopwatch value.
            if (_EndTimestamp == -1)
            {
                _EndTimestamp = frame.Timestamp;
                _EndSystemTimestamp = frame.SystemTimestamp;

                if (_EndSystemTimestamp == -1)
                {
                    _EndSystemTimestamp = ManagedStopwatch.GetTimestamp();

                    _log.Debug(string.Format(
                        "Audio frames are being processed without system timestamps. This can result in unexpected delay and synchronization issues with remote playback. Assuming base system timestamp of {0}.",
                        _EndSystemTimestamp.ToString()));
                }
            }

            // write pending silence
            int timestampDelta = (int)(frame.Timestamp - _EndTimestamp);
            // A positive delta is a gap after the previous data; zero or negative adds no silence,
            // and the input is appended as it is.
            if (timestampDelta > 0)
            {
                int numberOfSilentBytes = SoundUtility.CalculateDataLengthFromTimestampDelta(timestampDelta, Config.ChannelCount);

                int pendingTimestampDelta = SoundUtility.CalculateTimestampDeltaFromDataLength(_PendingDataOffset, Config.ChannelCount);
                // Silence that leaves the frame unfilled is appended as zeros, for example at 960
                // units per frame, 200 pending plus a 300 gap is 500, so 300 units of silence are
                // added.
                if (pendingTimestampDelta + timestampDelta < _FrameTimestampDelta)
                {
                    _PendingData.Set(0, _PendingDataOffset, numberOfSilentBytes);
                    _PendingDataOffset += (int)numberOfSilentBytes;
                }
                else
                {
                    // Otherwise the offset wraps modulo the frame length and everything before it
                    // is zeroed, dropping pending audio instead of emitting a frame, for example
                    // 3000 pending bytes plus 2000 silent with 3840-byte frames gives offset 1160,
                    // all zero.
                    _PendingDataOffset = (_PendingDataOffset + numberOfSilentBytes) % _PendingData.Length;

                    // clear away any backlog (overflow scenario)
                    _PendingData.Set(0, 0, _PendingDataOffset);
                }

                // Advancing past the gap makes the next delta measure only the new gap.
                _EndTimestamp += timestampDelta;
                _EndSystemTimestamp += SoundUtility.CalculateSystemTimestampDeltaFromTimestampDelta(timestampDelta, Config.ClockRate);

                // Gaps are not logged under auto-timestamping, where jumps come from wall-clock
                // resets.
                if (_log.IsDebugEnabled && !_AutoTimestamping)
                {
                    int diffDuration = SoundUtility.CalculateDurationFromTimestampDelta(timestampDelta, Config.ClockRate);
                    if (diffDuration > FrameDuration)
                    {
                        _log.Debug(string.Format(
                            "Audio gap detected ({0}ms).",
                            diffDuration.ToString()));
                    }
                }
            }

            // write data
            DoProcessFrame(frame, inputBuffer, inputDataBuffer);
            // Advanced only after DoProcessFrame, because that method reads the end position as
            // the point where the new input begins.
            _EndTimestamp += inputTimestampDelta;
            _EndSystemTimestamp += SoundUtility.CalculateSystemTimestampDeltaFromTimestampDelta(inputTimestampDelta, Config.ClockRate);
        }

        private void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer, DataBuffer inputDataBuffer)
        {
            // bypass
            if (frame.Duration == FrameDuration &&
                _PendingDataOffset == 0)
            {
                // With nothing pending and the input already one frame long, the frame is raised
                // as is but restamped at the running end position.
                var bypassTimestamp = _EndTimestamp;
                var bypassSystemTimestamp = _EndSystemTimestamp;

                frame.Timestamp = bypassTimestamp;
                frame.SystemTimestamp = bypassSystemTimestamp;
                Raise(frame);

                return;
            }
                        
            // process buffer
            int inputDataOffset = 0;
            int pendingTimestampDelta = SoundUtility.CalculateTimestampDeltaFromDataLength(_PendingDataOffset, Config.ChannelCount);
            // The first completed frame starts where the pending data starts, for example an end
            // of 10000 with 200 units pending gives 9800.
            long outputTimestamp = _EndTimestamp - pendingTimestampDelta;
            long outputSystemTimestamp = _EndSystemTimestamp - SoundUtility.CalculateSystemTimestampDeltaFromTimestampDelta(pendingTimestampDelta, Config.ClockRate);
                                    
            while (inputDataOffset < inputDataBuffer.Length)
            {
                int pendingDataLength = _PendingData.Length - _PendingDataOffset;
                // Copying at most the free space lets one input fill several frames; whatever is
                // left over stays pending for the next call.
                int copyLength = MathAssistant.Min(inputDataBuffer.Length - inputDataOffset, pendingDataLength);

                // copy data into pending space
                _PendingData.Write(inputDataBuffer.Subset(inputDataOffset, copyLength), _PendingDataOffset);

                _PendingDataOffset += copyLength;
                inputDataOffset += copyLength;

                // raise completed frame
                if (_PendingData.Length == _PendingDataOffset)
                {
                    // The clone keeps the frame's other properties, and its buffers are cleared so
                    // only the reframed data travels with it.
                    var outputFrame = frame.Clone();
                    outputFrame.Duration = FrameDuration;
                    outputFrame.Timestamp = outputTimestamp;
                    outputFrame.SystemTimestamp = outputSystemTimestamp;
                    outputFrame.RemoveBuffers();

                    // A pooled copy lets _PendingData be refilled at once; it is freed after Raise
                    // returns, so handlers must not keep it.
                    DataBuffer outputDataBuffer = _DataBufferPool.Take(_PendingData.Length, _PendingData.LittleEndian);
                    try
                    {
                        outputDataBuffer.Write(_PendingData);
                        outputFrame.AddBuffer(new AudioBuffer(outputDataBuffer, inputBuffer.Format));
                        
                        // The next frame from this same input starts exactly one frame later.
                        outputTimestamp += _FrameTimestampDelta;
                        outputSystemTimestamp += _FrameSystemTimestampDelta;

                        Raise(outputFrame);

                        _PendingDataOffset = 0;
                    }
                    finally
                    {
                        outputDataBuffer.Free();
                    }
                }
            }
        }

        private void Raise(AudioFrame frame)
        {
            // Copied to a local so the null check and the call see the same delegate.
            var onFrame = OnFrame;
            if (onFrame != null)
            {
                onFrame(frame);
            }
        }

        /// <summary>
        /// Auto-timestamps.
        /// </summary>
        protected long AutoTimestamp(int timestampDelta)
        {
            // Set first so ProcessFrame keeps using auto-timestamps for every later frame.
            _AutoTimestamping = true;
            try
            {
                // Read once; the finally clears the flag on every path, so a forced reset applies
                // to one call only.
                bool timestampReset = ForceTimestampReset;
                long nowTimestamp = ManagedStopwatch.GetTimestamp();

                // The first call pins the wall-clock base that later elapsed times are measured
                // from.
                if (_AutoBaseSystemTimestamp == -1)
                {
                    _AutoTimestamping = true;
                    _AutoBaseSystemTimestamp = nowTimestamp;
                }

                // By default the timestamp continues straight on from the end of the previous
                // auto-timestamped frame.
                long timestamp = _NextAutoTimestamp;
                if (!DisableTimestampReset)
                {
                    // calculate time
                    long nowMilliseconds = (nowTimestamp - _AutoBaseSystemTimestamp) / Constants.TicksPerMillisecond;
                    // Media time of the candidate, for example 96000 at 48 kHz is 2000 ms; with
                    // 3500 ms elapsed, diff is 1500, which exceeds the default 1000 and triggers a
                    // reset.
                    long timestampMilliseconds = (timestamp * Constants.MillisecondsPerSecond) / Config.ClockRate;
                    long diff = nowMilliseconds - timestampMilliseconds;

                    // check timestamp reset
                    if (timestampReset)
                    {
                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug("Audio timestamp reset requested.");
                        }
                    }
                    else if (diff > TimestampResetInterval)
                    {
                        timestampReset = true;

                        if (_log.IsDebugEnabled)
                        {
                            _log.Debug(string.Format(
                                "Audio gap detected ({0} ms). Synchronizing timestamp with wall clock.",
                                diff.ToString()));
                        }
                    }

                    if (timestampReset)
                    {
                        // The wall-clock time is rounded down to a frame boundary, for example
                        // 3510 ms at 48 kHz gives 168480, minus 480 gives 168000.
                        timestamp = (nowMilliseconds * Config.ClockRate) / Constants.MillisecondsPerSecond;
                        timestamp -= timestamp % _FrameTimestampDelta;
                        while (timestamp <= _LastAutoTimestamp)
                        {
                            timestamp += _FrameTimestampDelta;
                        }
                    }
                }

                // Kept unwrapped so the counters keep growing across the 32-bit limit.
                _NextAutoTimestamp = timestamp + timestampDelta;
                _LastAutoTimestamp = timestamp;

                // Only the returned value is wrapped into the 32-bit RTP timestamp range.
                while (timestamp >= 4294967296L)
                {
                    timestamp -= 4294967296L;
                }
                
                return timestamp;
            }
            finally
            {
                ForceTimestampReset = false;
            }
        }
    }
}
