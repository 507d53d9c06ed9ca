/*
 * Counts ticks and, each time GetStats runs, turns the ticks since the previous call into a rate
 * per second. The minimum, maximum and running average of those rates carry across calls, and
 * AddTick does nothing while Timers.Enabled is false.
 */
using System;
using System.Threading;

namespace VALMEBEX.IceLink.Diagnostics
{
    /// <summary />
    public class RateTimer : Timer
    {
        /// <summary>
        /// Watch time of the previous GetStats; it starts at 0, so the first rate covers everything
        /// since the watch read 0.
        /// </summary>
        private long _lastWatchTick;
        private bool _hasData;
        private AtomicLong _counter;
        private double _min;
        private double _max;
        private double _avg;
        private int _averageCount;

        /// <summary />
        public override bool HasData
        {
            get { return _hasData; }
        }

        /// <summary />
        internal RateTimer(String tag)
            : base(tag)
        {
            _counter = new AtomicLong();
            _lastWatchTick = 0;
            _min = -1;
            _max = -1;
            _avg = 0;
            _averageCount = 0;
        }

        /// <summary />
        public void AddTick()
        {
            if (!Timers.Enabled) return;
            _hasData = true;
            _counter.Increment();
        }

        /// <summary />
        public override String GetStats()
        {
            var watchTick = Watch.ElapsedMilliseconds;
            var counter = _counter.Value;
            // Subtracting the value that was read, rather than resetting to zero, keeps ticks
            // added between the read and the subtract for the next call.
            _counter.Subtract(counter);

            var secondsElapsed = (watchTick - _lastWatchTick) / 1000d;
            _lastWatchTick = watchTick;

            double rate = 0;
            // Two calls in the same millisecond give no elapsed time; the rate reports 0, and the
            // min, max and average are left unchanged.
            if (secondsElapsed > 0)
            {
                // For example, 50 ticks over 2000 ms give 25 hz.
                rate = (counter / secondsElapsed);
                _min = (_min == -1) ? rate : MathAssistant.Min(_min, rate);
                _max = (_max == -1) ? rate : MathAssistant.Max(_max, rate);
                _avg += ((rate - _avg) / (++_averageCount));
            }

            return String.Format("{0}:\n\tInstant: {1}hz\n\tMin: {2}hz\n\tMax: {3}hz\n\tAvg: {4}hz", Tag, rate.ToString(), _min.ToString(), _max.ToString(), _avg.ToString());
        }
    }
}
