using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A sound timestamp context.
    /// </summary>
    internal class SoundTimestampContext : IAudioReframer
    {
        #region Fields

        /// <summary>
        /// Null until the first timestamp is requested, then fixed to that call's wall-clock ticks
        /// so later calls measure elapsed time from it.
        /// </summary>
        private long? StartTicks = null;
        /// <summary>
        /// Kept unwrapped as a long, so the gap check compares against the full count rather than
        /// the 32-bit value returned.
        /// </summary>
        private long NextTimestamp;

        #endregion

        #region Properties

        /// <summary>
        /// Disable timestamp reset.
        /// </summary>
        public bool DisableTimestampReset
        {
            get;
            set;
        }

        private int _TimestampResetInterval = 1000;

        /// <summary>
        /// Timestamp reset interval in milliseconds.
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
        /// Force a timestamp reset.
        /// </summary>
        public bool ForceTimestampReset
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a sound timestamp context.
        /// </summary>
        /// <param name="frameDuration">The frame duration.</param>
        public SoundTimestampContext(double frameDuration)
        {
            FrameDuration = frameDuration;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts at -1 so a reset on the first call can land on timestamp 0; afterwards it keeps a
        /// reset from ever going backwards or repeating.
        /// </summary>
        long LastTimestamp = -1;

        /// <summary>
        /// Gets the next timestamp.
        /// </summary>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="frameDuration">The frame duration.</param>
        /// <returns></returns>
        protected long GetNextTimestamp(int clockRate, double frameDuration)
        {
            // The finally clears the forced flag even if logging or arithmetic throws, so a
            // request applies to exactly one call.
            try
            {
                // get forced value
                bool forceTimestampReset = ForceTimestampReset;

                // get reference wall-clock values
                long wallClockTicks = DateTime.UtcNow.Ticks;

                // perform initialize
                if (StartTicks == null)
                {
                    StartTicks = wallClockTicks;
                }

                // create adjusted next timestamp
                long adjustedNextTimestamp = NextTimestamp;

                // calculate the increment
                int increment = (int)(frameDuration * clockRate / Constants.MillisecondsPerSecond);

                // perform reset handling (unless disabled)
                if (!DisableTimestampReset)
                {
                    // calculate the timestamp clock delta
                    long timestampClockDelta = wallClockTicks - StartTicks.Value;

                    // calculate the next timestamp clock delta
                    long nextTimestampClockDelta = adjustedNextTimestamp * Constants.TicksPerSecond / clockRate;

                    // detect large differences and reset as necessary
                    long clockGap = timestampClockDelta - nextTimestampClockDelta;
                    // A forced reset skips the gap check and realigns even when the clocks agree.
                    bool reset = forceTimestampReset;
                    if (reset)
                    {
                        if (Log.IsInfoEnabled)
                        {
                            Log.Info("Audio timestamp reset requested.");
                        }
                    }
                    else if (clockGap > TimestampResetInterval * Constants.TicksPerMillisecond)
                    {
                        // Only a wall clock running ahead triggers this; timestamps running ahead
                        // of the clock never reset here.
                        reset = true;
                        if (Log.IsInfoEnabled)
                        {
                            Log.Info("Audio leap detected. Resetting timestamp using wall clock.");
                        }
                    }

                    // resynchronize on boundary if we need to reset
                    if (reset)
                    {
                        // calculate the next timestamp (don't round)
                        adjustedNextTimestamp = timestampClockDelta * clockRate / Constants.TicksPerSecond;

                        // align with increment
                        adjustedNextTimestamp = adjustedNextTimestamp - (adjustedNextTimestamp % increment);

                        // catch up
                        while (adjustedNextTimestamp <= LastTimestamp)
                        {
                            // For example, with increment 960 and LastTimestamp 48000, an aligned
                            // 47040 steps to 48960, keeping timestamps strictly increasing.
                            adjustedNextTimestamp += increment;
                        }
                    }
                }

                // calculate the next sync
                NextTimestamp = adjustedNextTimestamp + increment;

                // save the last timestamp
                LastTimestamp = adjustedNextTimestamp;

                // make sure the timestamp wraps around the maximum value of a uint
                while (adjustedNextTimestamp >= uint.MaxValue + 1L)
                {
                    // Brings the value into the 32-bit range, so 4294967296 + 500 returns 500
                    // while NextTimestamp keeps counting.
                    adjustedNextTimestamp -= uint.MaxValue + 1L;
                }

                // return the timestamp
                return adjustedNextTimestamp;
            }
            finally
            {
                // don't forget to reset the forced reset flag
                ForceTimestampReset = false;
            }
        }

        #endregion

        #region IAudioReframer

        private double _FrameDuration;

        /// <summary>
        /// The frame duration in milliseconds.
        /// </summary>
        public double FrameDuration
        {
            get
            {
                return _FrameDuration;
            }
            set
            {
                // Rejects zero and negatives so the frame increment is positive.
                if(value <= 0)
                {
                    throw new Exception("Frame duration must be greater than 0.");
                }
                _FrameDuration = value;
            }
        }

        #endregion
    }
}
