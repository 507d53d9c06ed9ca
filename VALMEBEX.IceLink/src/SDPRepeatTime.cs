using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A repeat setting.
    /// </summary>
    public class SDPRepeatTime
    {
        /// <summary>
        /// Offsets keep their insertion order, which is also the order they are written in.
        /// </summary>
        private List<TimeSpan> _Offsets = new List<TimeSpan>();

        /// <summary>
        /// Creates a repeat setting.
        /// </summary>
        /// <param name="repeatInterval">The time between repeats.</param>
        /// <param name="activeDuration">The duration of each repeat.</param>
        public SDPRepeatTime(TimeSpan repeatInterval, TimeSpan activeDuration) : this(repeatInterval, activeDuration, null) { }

        /// <summary>
        /// Creates a repeat setting.
        /// </summary>
        /// <param name="repeatInterval">The time between repeats.</param>
        /// <param name="activeDuration">The duration of each repeat.</param>
        /// <param name="offsets">The offset values.</param>
        public SDPRepeatTime(TimeSpan repeatInterval, TimeSpan activeDuration, TimeSpan[] offsets)
        {
            RepeatInterval = repeatInterval;
            ActiveDuration = activeDuration;

            if (offsets != null)
            {
                _Offsets.AddRange(offsets);
            }
        }

        /// <summary>
        /// The time between repeats.
        /// </summary>
        public TimeSpan RepeatInterval
        {
            get;
            private set;
        }

        /// <summary>
        /// The duration of each repeat.
        /// </summary>
        public TimeSpan ActiveDuration
        {
            get;
            private set;
        }

        /// <summary>
        /// The offset values.
        /// </summary>
        public TimeSpan[] Offsets
        {
            get { return _Offsets.ToArray(); }
        }

        /// <summary>
        /// Adds an offset.
        /// </summary>
        /// <param name="offset">The offset to add.</param>
        public void AddOffset(TimeSpan offset)
        {
            _Offsets.Add(offset);
        }

        /// <summary>
        /// Removes an offset.
        /// </summary>
        /// <param name="offset">The offset to remove.</param>
        /// <returns><c>true</c> if the offset was removed; otherwise <c>false</c>.</returns>
        public bool RemoveOffset(TimeSpan offset)
        {
            return _Offsets.Remove(offset);
        }

        /// <summary>
        /// Gets the string representation.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();

            b.Append("r=");
            // Only whole seconds are written; casting to int truncates fractions, for example 90.7
            // s becomes "90".
            b.Append(((int)RepeatInterval.TotalSeconds).ToString());
            b.Append(" ");
            b.Append(((int)ActiveDuration.TotalSeconds).ToString());
            foreach (TimeSpan offset in Offsets)
            {
                b.Append(" ");
                // Offsets are written as seconds each time, so offsets that were parsed keep the
                // same values.
                b.Append(((int)offset.TotalSeconds).ToString());
            }

            return b.ToString();
        }

        /// <summary>
        /// Parses the specified string representation.
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed object.</returns>
        public static SDPRepeatTime Parse(string s)
        {
            s = s.Substring(2);

            string[] parts = s.Split(new char[] { ' ' });

            // interval and duration are mandatory
            TimeSpan repeatInterval = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[0]));
            // At least two fields are required; a shorter line makes this index access throw.
            TimeSpan activeDuration = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[1]));

            // offsets are optional
            SDPRepeatTime repeatTime = new SDPRepeatTime(repeatInterval, activeDuration);
            for (int i = 2; i < parts.Length; i++)
            {
                // Each remaining token becomes an offset in the order it appears.
                repeatTime.AddOffset(new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[i])));
            }

            return repeatTime;
        }
    }
}
