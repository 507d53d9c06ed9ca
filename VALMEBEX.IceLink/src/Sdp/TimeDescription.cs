using System;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a time description.
    /// </summary>
    public class TimeDescription
    {
        #region Fields

        /// <summary>
        /// Repeat times are written in the order they were added, each after the timing line.
        /// </summary>
        private List<RepeatTime> _RepeatTimes = new List<RepeatTime>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the timing.
        /// </summary>
        public Timing Timing
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the repeat times.
        /// </summary>
        public RepeatTime[] RepeatTimes
        {
            get
            {
                return _RepeatTimes.ToArray();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="TimeDescription" />.
        /// </summary>
        /// <param name="timing">The timing.</param>
        public TimeDescription(Timing timing)
        {
            // The timing is required, because ToString always writes the "t=" line.
            if (timing == null)
            {
                throw new Exception("timing cannot be null.");
            }

            Timing = timing;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a repeat time.
        /// </summary>
        /// <param name="repeatTime">The repeat time to add.</param>
        public void AddRepeatTime(RepeatTime repeatTime)
        {
            _RepeatTimes.Add(repeatTime);
        }

        /// <summary>
        /// Removes a repeat time.
        /// </summary>
        /// <param name="repeatTime">The repeat time to remove.</param>
        public bool RemoveRepeatTime(RepeatTime repeatTime)
        {
            return _RepeatTimes.Remove(repeatTime);
        }

        /// <summary>
        /// Converts this instance to a string.
        /// </summary>
        /// <returns>The string for this instance.</returns>
        public override string ToString()
        {
            StringBuilder StringBuilder = new StringBuilder();
            // Every line ends with CRLF, so Message.ToString appends no separator.
            StringBuilder.Append(Timing.ToString() + "\r\n");
            foreach (RepeatTime repeatTime in RepeatTimes)
            {
                StringBuilder.Append(repeatTime.ToString() + "\r\n");
            }
            return StringBuilder.ToString();
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Parses a time description from a string.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>The time description.</returns>
        public static TimeDescription Parse(string s)
        {
            string[] lines = Utility.SplitAndClean(s);
            // Returns null if the first line is not a "t=" line.
            if (lines[0][0] != 't')
            {
                return null;
            }
            TimeDescription timeDescription = new TimeDescription(VALMEBEX.IceLink.Sdp.Timing.Parse(lines[0]));
            for (int index = 1; index < lines.Length; index++)
            {
                string repeatLine = lines[index];
                // Lines other than "r=" lines are skipped, not rejected.
                if (repeatLine[0] == 'r')
                {
                    timeDescription.AddRepeatTime(RepeatTime.Parse(repeatLine));
                }
            }
            return timeDescription;
        }

        #endregion    
    }
}
