namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Encapsulates constants.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Gets the number of nanoseconds per tick.
        /// </summary>
        public static int NanosecondsPerTick
        {
            get
            {
                return _NanosecondsPerTick;
            }
        }
        /// <summary>
        /// A DateTime or TimeSpan tick is 100 ns, which gives 10,000 ticks per millisecond.
        /// </summary>
        private static int _NanosecondsPerTick = 100;

        /// <summary>
        /// Gets the number of ticks per millisecond.
        /// </summary>
        public static int TicksPerMillisecond
        {
            get
            {
                return _TicksPerMillisecond;
            }
        }
        private static int _TicksPerMillisecond = 10000;

        /// <summary>
        /// Gets the number of milliseconds per second.
        /// </summary>
        public static int MillisecondsPerSecond
        {
            get
            {
                return _MillisecondsPerSecond;
            }
        }
        private static int _MillisecondsPerSecond = 1000;

        /// <summary>
        /// Gets the number of seconds per minute.
        /// </summary>
        public static int SecondsPerMinute
        {
            get
            {
                return _SecondsPerMinute;
            }
        }
        private static int _SecondsPerMinute = 60;

        /// <summary>
        /// Gets the number of minutes per hour.
        /// </summary>
        public static int MinutesPerHour
        {
            get
            {
                return _MinutesPerHour;
            }
        }
        private static int _MinutesPerHour = 60;

        /// <summary>
        /// Gets the number of hours per day.
        /// </summary>
        public static int HoursPerDay
        {
            get
            {
                return _HoursPerDay;
            }
        }
        private static int _HoursPerDay = 24;

        /// <summary>
        /// Gets the number of ticks per second.
        /// </summary>
        public static int TicksPerSecond
        {
            get
            {
                return _TicksPerSecond;
            }
        }
        /// <summary>
        /// Static fields are initialised in the order they are written, and the getters read the
        /// backing fields. If this line were moved above the fields it uses, they would still read
        /// 0 and the result would be 0.
        /// </summary>
        private static int _TicksPerSecond = TicksPerMillisecond * MillisecondsPerSecond;

        /// <summary>
        /// Gets the number of ticks per minute.
        /// </summary>
        public static int TicksPerMinute
        {
            get
            {
                return _TicksPerMinute;
            }
        }
        /// <summary>
        /// 600,000,000 ticks per minute is still below int.MaxValue, which is about 2.147e9.
        /// </summary>
        private static int _TicksPerMinute = TicksPerSecond * SecondsPerMinute;

        /// <summary>
        /// Gets the number of ticks per hour.
        /// </summary>
        public static long TicksPerHour
        {
            get
            {
                return _TicksPerHour;
            }
        }
        /// <summary>
        /// The cast to long has to come before the multiplication. Without it, 600,000,000 * 60 =
        /// 36e9 would overflow int.
        /// </summary>
        private static long _TicksPerHour = (long)TicksPerMinute * MinutesPerHour;

        /// <summary>
        /// Gets the number of ticks per day.
        /// </summary>
        public static long TicksPerDay
        {
            get
            {
                return _TicksPerDay;
            }
        }
        /// <summary>
        /// 36,000,000,000 * 24 = 864,000,000,000 ticks per day. This works only because
        /// TicksPerHour is already a long.
        /// </summary>
        private static long _TicksPerDay = TicksPerHour * HoursPerDay;

        /// <summary>
        /// Gets the number of milliseconds per minute.
        /// </summary>
        public static int MillisecondsPerMinute
        {
            get
            {
                return _MillisecondsPerMinute;
            }
        }
        private static int _MillisecondsPerMinute = MillisecondsPerSecond * SecondsPerMinute;

        /// <summary>
        /// Gets the number of milliseconds per hour.
        /// </summary>
        public static int MillisecondsPerHour
        {
            get
            {
                return _MillisecondsPerHour;
            }
        }
        private static int _MillisecondsPerHour = MillisecondsPerMinute * MinutesPerHour;

        /// <summary>
        /// Gets the number of milliseconds per day.
        /// </summary>
        public static int MillisecondsPerDay
        {
            get
            {
                return _MillisecondsPerDay;
            }
        }
        /// <summary>
        /// 86,400,000 milliseconds per day still fits in an int.
        /// </summary>
        private static int _MillisecondsPerDay = MillisecondsPerHour * HoursPerDay;

        /// <summary>
        /// Gets the number of seconds per hour.
        /// </summary>
        public static int SecondsPerHour
        {
            get
            {
                return _SecondsPerHour;
            }
        }
        private static int _SecondsPerHour = SecondsPerMinute * MinutesPerHour;

        /// <summary>
        /// Gets the number of seconds per day.
        /// </summary>
        public static int SecondsPerDay
        {
            get
            {
                return _SecondsPerDay;
            }
        }
        /// <summary>
        /// 86,400 seconds per day, which relies on SecondsPerHour being set on the line above.
        /// </summary>
        private static int _SecondsPerDay = SecondsPerHour * HoursPerDay;

        /// <summary>
        /// Gets the number of minutes per day.
        /// </summary>
        public static int MinutesPerDay
        {
            get
            {
                return _MinutesPerDay;
            }
        }
        /// <summary>
        /// 1,440 minutes per day.
        /// </summary>
        private static int _MinutesPerDay = MinutesPerHour * HoursPerDay;
    }
}
