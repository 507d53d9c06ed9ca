using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The time zone adjustments.
    /// </summary>
    public class SDPTimeZones
    {
        private List<SDPTimeZone> _TimeZones = new List<SDPTimeZone>();

        /// <summary>
        /// Creates a set of time zone adjustments.
        /// </summary>
        /// <param name="timeZones">The adjustments.</param>
        public SDPTimeZones(SDPTimeZone[] timeZones)
        {
            if (timeZones == null) { throw new Exception("timeZones cannot be null."); }

            // The supplied array is copied into the list, so later changes to the array have no
            // effect here.
            _TimeZones.AddRange(timeZones);
        }

        /// <summary>
        /// The adjustments.
        /// </summary>
        public SDPTimeZone[] TimeZones
        {
            // Each call returns a new array, so changing it does not alter this set.
            get { return _TimeZones.ToArray(); }
        }

        /// <summary>
        /// Adds a time zone adjustment.
        /// </summary>
        /// <param name="timeZone">The adjustment to add.</param>
        public void AddTimeZone(SDPTimeZone timeZone)
        {
            _TimeZones.Add(timeZone);
        }

        /// <summary>
        /// Removes a time zone adjustment.
        /// </summary>
        /// <param name="timeZone">The adjustment to remove.</param>
        /// <returns><c>true</c> if the adjustment was removed; otherwise, <c>false</c>.</returns>
        public bool RemoveTimeZone(SDPTimeZone timeZone)
        {
            return _TimeZones.Remove(timeZone);
        }

        /// <summary>
        /// Gets the string representation.
        /// </summary>
        /// <returns>The string representation.</returns>
        public override string ToString()
        {
            StringBuilder b = new StringBuilder();

            b.Append("z=");
            foreach (SDPTimeZone timeZone in TimeZones)
            {
                if (b.Length > 2) { b.Append(" "); } b.Append(timeZone.ToString());
            }

            // Entries follow "z=" directly and are separated by single spaces, giving
            // "z=<adj> <adj>..."; an empty list gives just "z=".
            return b.ToString().Trim();
        }

        /// <summary>
        /// Parses the specified string representation.
        /// </summary>
        /// <param name="s">The string representation.</param>
        /// <returns>The parsed object.</returns>
        public static SDPTimeZones Parse(string s)
        {
            s = s.Substring(2);

            string[] parts = s.Split(new char[] { ' ' });
            // Adjustments come in pairs of tokens, for example "z=2882844526 -1h 2898848070 0"
            // gives two entries. The first pair is parsed on its own because the constructor
            // requires an array.
            SDPTimeZones tzs = new SDPTimeZones(new SDPTimeZone[] { SDPTimeZone.Parse(string.Join(" ", StringAssistant.SubArray(parts, 0, 2))) });
            // Stepping by two means an odd trailing token is passed to SDPTimeZone.Parse as a pair
            // of one.
            for (int i = 2; i < parts.Length; i += 2)
            {
                tzs.AddTimeZone(SDPTimeZone.Parse(string.Join(" ", StringAssistant.SubArray(parts, i, 2))));
            }
            return tzs;
        }
    }
}
