using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// NTP timestamps (RFC 5905) as RTCP sender and receiver reports carry them: the 64-bit form
    /// (seconds since 1900 in the high 32 bits, fraction in the low 32 bits) and the compact
    /// 32-bit form (the middle 32 bits of the 64-bit one).
    /// </summary>
    internal static class NetworkTimeProtocol
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The 64-bit NTP timestamp of a UTC time (bit pattern held in a long).
        /// </summary>
        public static long DateTimeToNTP(DateTime dateTime)
        {
            var ticks = dateTime.ToUniversalTime().Ticks - Epoch.Ticks;
            var seconds = (ulong)(ticks / TimeSpan.TicksPerSecond);
            var fraction = (ulong)((ticks % TimeSpan.TicksPerSecond) * 0x100000000L / TimeSpan.TicksPerSecond);
            return unchecked((long)((seconds << 32) | fraction));
        }

        /// <summary>
        /// The compact 32-bit NTP timestamp (16 bits of seconds, 16 bits of fraction) of a UTC time.
        /// </summary>
        public static long DateTimeToCompactNTP(DateTime dateTime)
        {
            return (long)(((ulong)DateTimeToNTP(dateTime) >> 16) & 0xFFFFFFFF);
        }

        /// <summary>
        /// The UTC time of a compact NTP timestamp. The compact form leaves out the high 16 bits of
        /// the seconds; they are taken from the current time.
        /// </summary>
        public static DateTime CompactNTPToDateTime(long compactNtp)
        {
            var nowSeconds = (ulong)DateTimeToNTP(DateTime.UtcNow) >> 32;
            var seconds = (nowSeconds & 0xFFFF0000) | (((ulong)compactNtp >> 16) & 0xFFFF);
            var fraction = (ulong)compactNtp & 0xFFFF;
            var ticks = (long)seconds * TimeSpan.TicksPerSecond + (long)(fraction * (ulong)TimeSpan.TicksPerSecond >> 16);
            return new DateTime(Epoch.Ticks + ticks, DateTimeKind.Utc);
        }
    }
}
