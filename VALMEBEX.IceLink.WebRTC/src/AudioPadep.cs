using System;

namespace VALMEBEX.IceLink.WebRTC
{
	/// <summary>
	/// A base <see cref="Padep"/> type for audio.
	/// </summary>
	public abstract class AudioPadep : Padep
	{
		/// <summary>
		/// DateTime ticks are 100 ns, so 10,000 ticks make a millisecond and 10,000,000 make a
		/// second.
		/// </summary>
		private const Int32 TicksPerMillisecond = 10000;
		private const Int32 MillisecondsPerSecond = 1000;
		private const Int32 TicksPerSecond = 10000000;

		/// <summary>
		/// -1 means no timestamp has been issued yet. The first call anchors the wall clock here.
		/// </summary>
		private Int64 StartTicks = -1;
		private Int64 NextTimestamp = 0;
		private Int32 _TimestampResetInterval = 1000;
		private Int64 LastTimestamp = -1;

		/// <summary>
		/// Gets or sets whether or not to disable occasional timestamp resets. 
		/// In general, these shouldn't be needed; however if audio clock drift is causing 
		/// you problems, try enabling this to ensure a smooth audio-only experience.
		/// </summary>
		public Boolean DisableTimestampReset { get; set; }

		/// <summary>
		/// Gets or sets the timestamp reset interval, in milliseconds. Defaults to 1000 milliseconds.
		/// </summary>
		public Int32 TimestampResetInterval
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
		/// Initializes a new instance of the <see cref="AudioPadep"/> class.
		/// </summary>
		protected AudioPadep()
		{
		}

		/// <summary>
		/// Packetizes an audio frame into multiple RTP packets.
		/// </summary>
		/// <param name="encodedFrame">The encoded audio frame.</param>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <param name="packetTime">The packet time, in milliseconds.</param>
		public abstract RTPPacket[] Packetize(Byte[] encodedFrame, Int32 clockRate, Int32 packetTime);

		/// <summary>
		/// Gets the next timestamp.
		/// </summary>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <param name="packetTime">The packet time, in milliseconds.</param>
		public Int64 GetNextTimestamp(Int32 clockRate, Int32 packetTime)
		{
			return GetNextTimestamp(clockRate, packetTime, false);
		}

		/// <summary>
		/// Gets the next timestamp.
		/// </summary>
		/// <param name="clockRate">The clock rate, in hertz.</param>
		/// <param name="packetTime">The packet time, in milliseconds.</param>
		/// <param name="resetTimestamp">True to reset timestamp using wall-clock to keep in sync, false otherwise.</param>
		public Int64 GetNextTimestamp(Int32 clockRate, Int32 packetTime, Boolean resetTimestamp)
		{
			// UtcNow is not moved by local time-zone or daylight-saving changes, so elapsed time
			// stays steady.
			var now = DateTime.UtcNow.Ticks;

			if (StartTicks == -1)
			{
				StartTicks = now;
			}

			var timestamp = NextTimestamp;
			// RTP units per packet. For example, 20 ms at 48000 Hz gives 20 * 48000 / 1000 = 960.
			// Integer division truncates.
			var timestampInterval = (packetTime * clockRate / MillisecondsPerSecond);

			if (!DisableTimestampReset)
			{
				var sinceStart = now - StartTicks;
				// Converts the timestamp about to be issued back into ticks. For example, 48000 at
				// 48000 Hz gives 10,000,000 ticks, which is one second.
				var sinceLastStamp = (timestamp * TicksPerSecond / clockRate);
				var sinceLastStampDiff = sinceStart - sinceLastStamp;
				if (resetTimestamp)
				{
					if (Log.IsInfoEnabled) Log.Info("Audio timestamp reset requested.");
				}
				else if (sinceLastStampDiff > (TimestampResetInterval * TicksPerMillisecond))
				{
					resetTimestamp = true;
					if (Log.IsInfoEnabled) Log.Info("Audio leap detected. Resetting timestamp using wall clock.");
				}

				if (resetTimestamp)
				{
					// Rebuilds the timestamp from elapsed wall-clock time and rounds it down to a
					// whole packet interval. The loop then keeps each returned value strictly
					// above the previous one.
					timestamp = sinceStart * clockRate / TicksPerSecond;

					//move to next interval
					timestamp = timestamp - (timestamp % timestampInterval);

					//move forward until larger than last one
					while (timestamp <= LastTimestamp)
					{
						timestamp += timestampInterval;
					}
				}
			}

			// NextTimestamp and LastTimestamp stay unwrapped 64-bit values. Only the returned copy
			// is folded into 32 bits.
			NextTimestamp = timestamp + timestampInterval;
			LastTimestamp = timestamp;

			//wrap the timestamp into the 32-bit range
			for (; timestamp >= (UInt32.MaxValue + 1L); timestamp -= (UInt32.MaxValue + 1L)) { }

			return timestamp;
		}
	}
}
