using System;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a repeat time.
    /// </summary>
    public class RepeatTime
    {
        #region Properties

        /// <summary>
        /// Gets the repeat interval.
        /// </summary>
        public TimeSpan RepeatInterval
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the active duration.
        /// </summary>
        public TimeSpan ActiveDuration
        {
            get;
            private set;
        }

        /// <summary>
        /// Offsets are measured from the start time. Their order is kept when written.
        /// </summary>
        private List<TimeSpan> _Offsets = new List<TimeSpan>();

        /// <summary>
        /// Gets the offsets.
        /// </summary>
        public TimeSpan[] Offsets
        {
            get
            {
                return _Offsets.ToArray();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="RepeatTime" />.
        /// </summary>
        /// <param name="repeatInterval">The repeat interval.</param>
        /// <param name="activeDuration">The active duration.</param>
        public RepeatTime(TimeSpan repeatInterval, TimeSpan activeDuration)
            : this(repeatInterval, activeDuration, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="RepeatTime" />.
        /// </summary>
        /// <param name="repeatInterval">The repeat interval.</param>
        /// <param name="activeDuration">The active duration.</param>
        /// <param name="offsets">The offsets.</param>
        public RepeatTime(TimeSpan repeatInterval, TimeSpan activeDuration, TimeSpan[] offsets)
        {
            RepeatInterval = repeatInterval;
            ActiveDuration = activeDuration;
            if (offsets != null)
            {
                _Offsets.AddRange(offsets);
            }
        }

        #endregion

        #region Methods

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
        public bool RemoveOffset(TimeSpan offset)
        {
            return _Offsets.Remove(offset);
        }

        /// <summary>
        /// Converts this instance to a string.
        /// </summary>
        /// <returns>The string for this instance.</returns>
        public override string ToString()
        {
            StringBuilder StringBuilder = new StringBuilder();
            StringBuilder.Append("r=");
            // Seconds are truncated to an int, so fractions are lost. For example, 90.7 s is
            // written as 90.
            StringBuilder.Append(((int)RepeatInterval.TotalSeconds).ToString());
            StringBuilder.Append(" ");
            StringBuilder.Append(((int)ActiveDuration.TotalSeconds).ToString());
            foreach (TimeSpan offset in Offsets)
            {
                StringBuilder.Append(" ");
                StringBuilder.Append(((int)offset.TotalSeconds).ToString());
            }
            return StringBuilder.ToString();
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Parses a repeat time from a string.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>The repeat time.</returns>
        public static RepeatTime Parse(string s)
        {
            // Drops the "r=" prefix. At least two values are needed, or values[1] throws an error.
            s = s.Substring(2);
            string[] values = s.Split(' ');
            // Only plain seconds are parsed. Unit suffixes such as "d" or "h" would not parse as
            // integers.
            TimeSpan repeatInterval = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(values[0]));
            TimeSpan activeDuration = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(values[1]));
            RepeatTime repeatTime = new RepeatTime(repeatInterval, activeDuration);
            for (int c=2; c<values.Length; c++)
            {
                repeatTime.AddOffset(new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(values[c])));
            }
            return repeatTime;
        }

        #endregion
    }
}
