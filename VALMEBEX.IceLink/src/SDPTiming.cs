using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The start and stop times of a session ("t="), in NTP seconds; 0 means unbounded.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-5.9">RFC 4566 Section 5.9</a> for more information.
    /// </remarks>
    public class SDPTiming
    {
        /// <summary>
        /// Creates an unbounded timing ("t=0 0").
        /// </summary>
        public SDPTiming() : this(0, 0) { }

        /// <summary>
        /// Creates a timing.
        /// </summary>
        /// <param name="startTime">The start time (NTP seconds).</param>
        /// <param name="stopTime">The stop time (NTP seconds).</param>
        public SDPTiming(long startTime, long stopTime)
        {
            StartTime = startTime;
            StopTime = stopTime;
        }

        /// <summary>
        /// Gets or sets the start time (NTP seconds).
        /// </summary>
        public long StartTime { get; set; }

        /// <summary>
        /// Gets or sets the stop time (NTP seconds).
        /// </summary>
        public long StopTime { get; set; }

        /// <summary>
        /// Gets the string representation.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("t="); b.Append(StartTime.ToString()); b.Append(" "); b.Append(StopTime.ToString());
            return b.ToString();
        }

        /// <summary>
        /// Parses the specified string representation.
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed object.</returns>
        public static SDPTiming Parse(string s)
        {
            // Strip "t=".
            string[] parts = s.Substring(2).Split(' ');
            return new SDPTiming(ParseAssistant.ParseLongValue(parts[0]), ParseAssistant.ParseLongValue(parts[1]));
        }
    }
}
