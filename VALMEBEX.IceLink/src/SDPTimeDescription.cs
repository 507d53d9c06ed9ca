using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An SDP time description field. Only used for time repeat fields.
    /// </summary>
    public class SDPTimeDescription
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SDPTimeDescription"/> class.
        /// </summary>
        /// <param name="timing">The timing.</param>
        public SDPTimeDescription(SDPTiming timing)
        {
            // Timing is mandatory; repeat times are optional and may be empty.
            if (timing == null)
                throw new Exception("timing cannot be null.");

            Timing = timing;
        }

        /// <summary>
        /// Gets the timing.
        /// </summary>
        /// <value>
        /// The timing.
        /// </value>
        public SDPTiming Timing
        {
            get;
            private set;
        }

        private List<SDPRepeatTime> _RepeatTimes = new List<SDPRepeatTime>();

        /// <summary>
        /// Gets the repeat times.
        /// </summary>
        /// <value>
        /// The repeat times.
        /// </value>
        public SDPRepeatTime[] RepeatTimes
        {
            get
            {
                // Returns a copy, so callers must use AddRepeatTime and RemoveRepeatTime to change
                // the list.
                return _RepeatTimes.ToArray();
            }
        }

        /// <summary>
        /// Adds the repeat time.
        /// </summary>
        /// <param name="repeatTime">The repeat time.</param>
        public void AddRepeatTime(SDPRepeatTime repeatTime)
        {
            _RepeatTimes.Add(repeatTime);
        }

        /// <summary>
        /// Removes the repeat time.
        /// </summary>
        /// <param name="repeatTime">The repeat time.</param>
        /// <returns></returns>
        public bool RemoveRepeatTime(SDPRepeatTime repeatTime)
        {
            return _RepeatTimes.Remove(repeatTime);
        }

        /// <summary>
        /// Returns string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Each line, including the last, ends with CRLF, so results can be concatenated
            // directly into a message body.
            sb.Append(Timing.ToString() + "\r\n");
            foreach (SDPRepeatTime repeatTime in RepeatTimes)
            {
                sb.Append(repeatTime.ToString() + "\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses the specified string.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static SDPTimeDescription Parse(string s)
        {
            // Blank lines are already removed, so lines[0][0] is safe unless the input holds no
            // non-blank line at all, which throws.
            string[] lines = StringExtensions.SplitAndClean(s);
            if (lines[0][0] != 't') // Invalid time description.
                return null;

            SDPTiming timing = SDPTiming.Parse(lines[0]);
            SDPTimeDescription timeDesc = new SDPTimeDescription(timing);
            // Only "r" lines after the first are kept; any other line type is silently ignored.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                // Lines are trimmed and non-empty, so indexing the first character cannot fail.
                if (line[0] == 'r')
                    timeDesc.AddRepeatTime(SDPRepeatTime.Parse(line));
            }
            return timeDesc;
        }
    }
}
