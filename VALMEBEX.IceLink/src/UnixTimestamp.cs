using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Seconds since 1970-01-01 UTC.
    /// </summary>
    public static class UnixTimestamp
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The current time in seconds since 1970-01-01 UTC.
        /// </summary>
        public static long UtcNow
        {
            get { return (long)(DateTime.UtcNow - Epoch).TotalSeconds; }
        }

        /// <summary>
        /// The current time in milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long UtcNowMillis
        {
            get { return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds; }
        }
    }
}
