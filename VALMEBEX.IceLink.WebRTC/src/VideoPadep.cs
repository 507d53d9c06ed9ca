using VALMEBEX;
using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// Represents an RTP packetizer/encoder/decoder (PADEP).
	/// </summary>
	public abstract class VideoPadep : Padep
	{
		/// <summary>
		/// DateTime ticks are 100 ns, so 10000 per millisecond and 10000000 per second.
		/// </summary>
		private const int TicksPerMillisecond = 10000;
		private const int MillisecondsPerSecond = 1000;
		private const int TicksPerSecond = MillisecondsPerSecond * TicksPerMillisecond;
		private long FrameCount;

		private long StartTicks = -1;
		private long LastLogFrameRateTimestamp = -1;
		/// <summary>
		/// Debug frame-rate logging runs at most once per 15 seconds.
		/// </summary>
		private long LogFrameRateIntervalTicks = 15 * TicksPerSecond; //15 seconds

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoPadep"/> class.
		/// </summary> 
		protected VideoPadep()
		{
		}

		/// <summary>
		/// Gets the average frame rate.
		/// </summary>
		/// <value>
		/// The average frame rate.
		/// </value>
		public int AverageFrameRate
		{
			get
			{
				if (FrameCount == 0)
				{
					return -1;
				}
				// Despite the name this holds elapsed ticks, not seconds.
				long seconds = DateTime.UtcNow.Ticks - StartTicks;
				// Under one second of history the rate is too noisy, so -1 is returned like the
				// no-frame case.
				if (seconds < TicksPerSecond)
				{
					return -1;
				}
				// Frames scaled to per-second: 450 frames over 150000000 ticks give 30.
				return (int)((FrameCount * TicksPerSecond) / seconds);
			}
		}

        /// <summary>
        /// Gets the next video timestamp (16/96000 of a second) or video micro-second-based timestamp (16/1000000 of a second).
        /// </summary>
        /// <param name="clockRate">The clock rate.</param>
        /// <returns>The next timestamp.</returns>
		public long GetNextTimestamp(int clockRate)
		{
			long nowTicks = DateTime.UtcNow.Ticks;

			// The first frame fixes the time origin, so timestamps start at 0.
			if (StartTicks == -1)
			{
				StartTicks = nowTicks;
			}
			FrameCount++;

			LogFrameRate(nowTicks);

			long elapsedTicks = nowTicks - StartTicks;
			// Ticks convert to clock units: at 90000 and half a second elapsed, 5000000 * 90000 /
			// 10000000 = 45000.
			long ret = (elapsedTicks * clockRate) / TicksPerSecond;

			const long UInt32MaxValue = 4294967296;
			// Wraps into the 32-bit RTP timestamp range by subtracting 2^32.
			while (ret >= UInt32MaxValue) //UInt32.MaxValue...not entirely accurate
			{
				ret -= UInt32MaxValue;
			}

			return ret;
		}

		private void LogFrameRate(long nowTicks)
		{
			// AverageFrameRate is negative during the first second or with no frames, so nothing
			// logs then.
			if (Log.IsDebugEnabled && AverageFrameRate >= 0)
			{
				if (LastLogFrameRateTimestamp == -1 || nowTicks - LastLogFrameRateTimestamp > LogFrameRateIntervalTicks)
				{
					Log.DebugFormat("Average video frame rate: {0}", AverageFrameRate.ToString());
					LastLogFrameRateTimestamp = nowTicks;
				}
			}
		}

		/// <summary>
		/// Packetizes an encoded frame.
		/// </summary>
		/// <param name="encodedFrame">The encoded frame.</param>
		/// <param name="clockRate">The clock rate.</param>
		/// <returns>The resulting RTP packets.</returns>
		public abstract RTPPacket[] Packetize(byte[] encodedFrame, int clockRate);
	}
}
