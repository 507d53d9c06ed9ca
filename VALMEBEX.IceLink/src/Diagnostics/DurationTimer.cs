/*
 * Collects durations measured against Watch and reports them when GetStats runs. BeginSample
 * stamps a start time, and EndSample stamps the end and queues the sample. GetStats drains the
 * queue, updates the minimum, maximum and cumulative totals, and keeps a running average of the
 * per-call averages. Both sample calls do nothing while Timers.Enabled is false.
 */
using System;
using System.Threading;

namespace VALMEBEX.IceLink.Diagnostics
{
    /// <summary />
    public class DurationTimer : Timer
    {
        private ManagedConcurrentQueue<DurationSample> _Samples;
        private double _min;
        private double _max;
        private double _avg;
        private double _cum;
        private int _averageCount;

        /// <summary />
        public override bool HasData
        {
            // _min leaves -1 once any sample has been processed, so HasData stays true after the
            // queue is drained.
            get { return _min != -1 || _Samples.Count > 0; }
        }

        /// <summary />
        internal DurationTimer(String tag)
            : base(tag)
        {
            _Samples = new ManagedConcurrentQueue<DurationSample>();
            _max = -1;
            _min = -1;
            _avg = 0;
            _cum = 0;
            _averageCount = 0;
        }

        /// <summary />
        public DurationSample BeginSample()
        {
            if (!Timers.Enabled) return null;
            return new DurationSample(Watch.ElapsedMilliseconds);
        }

        /// <summary />
        public bool EndSample(DurationSample sample)
        {
            // The enabled check comes first, so a null sample from a disabled BeginSample is only
            // rejected if timers were enabled in between.
            if (!Timers.Enabled) return false;
            if (sample == null) throw new Exception("Sample cannot be null.");
            sample.End(Watch.ElapsedMilliseconds);
            _Samples.Enqueue(sample);
            return true;
        }

        /// <summary />
        public override String GetStats()
        {
            // Only the samples counted here are drained; ones added during the loop wait for the
            // next call.
            var samplesCount = _Samples.Count;
            double instantAvg = 0;
            if (samplesCount > 0)
            {
                DurationSample sample = null;
                for (var i = 0; i < samplesCount; i++)
                {
                    if (_Samples.TryDequeue(out sample))
                    {
                        var duration = (sample.EndMillis - sample.BeginMillis);
                        _min = (_min == -1) ? duration : MathAssistant.Min(_min, duration);
                        _max = (_max == -1) ? duration : MathAssistant.Max(_max, duration);
                        _cum += duration;
                        // Running mean: durations 10, 20 and 30 give 10, then 15, then 20.
                        instantAvg += (duration - instantAvg) / (i + 1);
                    }
                }
                // _avg averages the per-call averages, not all samples: per-call values 20 then 40
                // give 20, then 30.
                _avg += ((instantAvg - _avg) / (++_averageCount));
            }

            String instantAvgString = (samplesCount == 0) ? "No Samples" : instantAvg.ToString();
            return String.Format("{0}:\n\tInstant Avg: {1}ms\n\tMin: {2}ms\n\tMax: {3}ms\n\tAvg: {4}ms\n\tCum: {5}ms", Tag, instantAvgString, _min.ToString(), _max.ToString(), _avg.ToString(), _cum.ToString());
        }
    }
}
