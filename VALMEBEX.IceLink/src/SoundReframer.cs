using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Reframes linear PCM audio to have a consistent frame duration (ex: 20ms).
    /// </summary>
    public class SoundReframer : AudioPipe
    {
        /// <summary>
        /// The pipe label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Sound Reframer";
            }
        }

        /// <summary>
        /// The desired frame duration.
        /// </summary>
        public int FrameDuration
        {
            get
            {
                return _ReframerContext.FrameDuration;
            }
        }

        private SoundReframerContext _ReframerContext;

        /// <summary>
        /// Reframes the given audio.
        /// </summary>
        /// <param name="config">The input configuration.</param>
        public SoundReframer(AudioConfig config)
            : this(config, 0)
        {
        }

        /// <summary>
        /// Reframes the given audio.
        /// </summary>
        /// <param name="config">The input configuration.</param>
        /// <param name="frameDuration">The desired frame duration (in milliseconds).</param>
        public SoundReframer(AudioConfig config, int frameDuration)
            : base(new VALMEBEX.IceLink.Pcm.Format(config), new VALMEBEX.IceLink.Pcm.Format(config))
        {
            if (!InputFormat.IsPcm)
            {
                throw new Exception("Input format must be PCM.");
            }
            // A zero or negative duration falls back to 20 ms; SoundReframerContext applies the
            // same default.
            if (frameDuration <= 0)
            {
                frameDuration = 20;
            }
            
            _ReframerContext = new SoundReframerContext(frameDuration, config);
            // Reframed frames come out through the context's event, not straight from
            // DoProcessFrame.
            _ReframerContext.OnFrame += RaiseFrame;
        }

        /// <summary>
        /// Reframes the given audio.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <param name="frameDuration">The desired frame duration (in milliseconds).</param>
        public SoundReframer(IAudioOutput input, int frameDuration)
            : this(input.Config, frameDuration)
        {
            AddInput(input);
        }

        /// <summary>
        /// Disable timestamp resets.
        /// </summary>
        public bool DisableTimestampReset
        {
            get
            {
                return _ReframerContext.DisableTimestampReset;
            }
            set
            {
                _ReframerContext.DisableTimestampReset = value;
            }
        }
        
        /// <summary>
        /// Forces a timestamp reset on the next frame.
        /// </summary>
        public bool ForceTimestampReset
        {
            get
            {
                return _ReframerContext.ForceTimestampReset;
            }
            set
            {
                _ReframerContext.ForceTimestampReset = value;
            }
        }

        /// <summary>
        /// The timestamp reset interval.
        /// </summary>
        public int TimestampResetInterval
        {
            get
            {
                return _ReframerContext.TimestampResetInterval;
            }
            set
            {
                _ReframerContext.TimestampResetInterval = value;
            }
        }

        /// <summary>
        /// Processes an input buffer frame.
        /// </summary>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // One input frame may raise zero, one or several output frames.
            _ReframerContext.ProcessFrame(frame, inputBuffer);
        }

        protected override void DoDestroy()
        {
        }
    }
}
