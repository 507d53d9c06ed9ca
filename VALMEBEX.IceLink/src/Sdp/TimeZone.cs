using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a time zone.
    /// </summary>
    public class TimeZone
    {
        #region Properties

        /// <summary>
        /// Gets the adjustment time.
        /// </summary>
        public double AdjustmentTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the offset.
        /// </summary>
        public TimeSpan Offset
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="TimeZone" />.
        /// </summary>
        /// <param name="adjustmentTime">The adjustment time.</param>
        /// <param name="offset">The offset.</param>
        public TimeZone(double adjustmentTime, TimeSpan offset)
        {
            AdjustmentTime = adjustmentTime;
            Offset = offset;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Converts this instance to a string.
        /// </summary>
        /// <returns>The string for this instance.</returns>
        public override string ToString()
        {
            StringBuilder StringBuilder = new StringBuilder();
            // The adjustment time uses the current culture's number format. A comma decimal
            // separator would not parse again in every locale.
            StringBuilder.Append(AdjustmentTime.ToString());
            StringBuilder.Append(" ");
            // Offset seconds are truncated to an int. For example, a 3600-second offset is written
            // as 3600.
            StringBuilder.Append(((int)Offset.TotalSeconds).ToString());
            return StringBuilder.ToString();
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Parses a time zone from a string.
        /// </summary>
        /// <param name="s">The string</param>
        /// <returns>The time zone.</returns>
        public static TimeZone Parse(string s)
        {
            // Expects a single "time offset" pair with no "z=" prefix. Fewer than two values
            // throws an error.
            string[] values = s.Split(' ');
            double adjustmentTime = ParseAssistant.ParseDoubleValue(values[0]);
            // The offset must be plain integer seconds, with no unit suffix.
            TimeSpan offset = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(values[1]));
            return new TimeZone(adjustmentTime, offset);
        }

        #endregion
    }
}
