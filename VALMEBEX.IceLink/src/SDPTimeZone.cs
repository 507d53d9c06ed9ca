using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// One time zone adjustment: the time (NTP seconds) it takes effect and the offset it applies.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.11">RFC 4566 Section 5.11</a> for more information.
    /// </remarks>
    public class SDPTimeZone
    {
        /// <summary>
        /// Creates a time zone adjustment.
        /// </summary>
        /// <param name="adjustmentTime">The adjustment time (NTP seconds).</param>
        /// <param name="offset">The offset.</param>
        public SDPTimeZone(long adjustmentTime, TimeSpan offset)
        {
            AdjustmentTime = adjustmentTime;
            Offset = offset;
        }

        /// <summary>
        /// Gets the adjustment time (NTP seconds).
        /// </summary>
        public long AdjustmentTime { get; private set; }

        /// <summary>
        /// Gets the offset.
        /// </summary>
        public TimeSpan Offset { get; private set; }

        /// <summary>
        /// Gets the string representation ("time offset", offset in whole seconds).
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append(AdjustmentTime.ToString()); b.Append(" "); b.Append(((int)Offset.TotalSeconds).ToString());
            return b.ToString();
        }

        /// <summary>
        /// Parses one "time offset" pair (no "z=" prefix).
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed object.</returns>
        public static SDPTimeZone Parse(string s)
        {
            string[] parts = s.Split(' ');
            return new SDPTimeZone(ParseAssistant.ParseLongValue(parts[0]), new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[1])));
        }
    }
}
