/*
 * Holds one timed interval in milliseconds; EndMillis is -1 until End records the end time.
 */
using System;

namespace VALMEBEX.IceLink.Diagnostics
{
    /// <summary />
    public class DurationSample
    {
        /// <summary />
        public long BeginMillis { get; private set; }

        /// <summary />
        public long EndMillis { get; private set; }

        /// <summary />
        public DurationSample(long beginMillis)
        {
            BeginMillis = beginMillis;
            EndMillis = -1;
        }

        /// <summary />
        public void End(long endMillis)
        {
            // Ending twice throws, so a sample keeps the first end time it was given.
            if (EndMillis != -1) throw new Exception("Sample has already ended.");
            EndMillis = endMillis;
        }
    }
}
