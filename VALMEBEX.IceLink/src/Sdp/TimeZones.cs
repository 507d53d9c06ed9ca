using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
	/// <summary>
	/// Class representing a time zones ("z=") value in an SDP description.
	/// </summary>
	public class TimeZones
    {
		/// <summary>
		/// The time zones (adjustment times and offsets) in this set of time zones.
		/// </summary>
		public TimeZone[] Values
        {
            get
            {
                // Returns a copy, so changing the returned array never changes this set. Use
                // AddTimeZone and RemoveTimeZone to change it.
                return _Values.ToArray();
            }
        }
		private List<TimeZone> _Values = new List<TimeZone>();

		/// <summary>
		/// Creates a set of time zones.
		/// </summary>
		/// <param name="values">Time zones.</param>
		public TimeZones(TimeZone[] values)
        {
			// A null array is rejected here. Null entries inside the array are accepted and only
			// fail later, in ToString.
			if (values == null) { throw new Exception("timeZones cannot be null."); }
            _Values.AddRange(values);
		}

		/// <summary>
		/// Adds a time zone.
		/// </summary>
		/// <param name="value">Time zone.</param>
		public void AddTimeZone(TimeZone value)
        {
            _Values.Add(value);
        }

		/// <summary>
		/// Removes a time zone. Returns false if not found.
		/// </summary>
		/// <param name="value">Time zone.</param>
		public bool RemoveTimeZone(TimeZone value)
        {
            return _Values.Remove(value);
        }

        /// <summary>
        /// Returns the string representation of this time zones object.
        /// </summary>
        /// <returns>String.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("z=");
            foreach (TimeZone value in Values)
            {
                if (builder.Length > 2) { builder.Append(" "); }
                builder.Append(value.ToString());
            }
            // Trim only removes padding at the ends. With no values the result is "z=".
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Parses a time zones ("z=") value from an SDP description.
        /// </summary>
		/// <param name="s">The line to parse.</param>
		/// <returns>Time zones.</returns>
		public static TimeZones Parse(string s)
        {
            // Drops the two-character "z=" prefix. A line shorter than two characters throws here.
            s = s.Substring(2);
            string[] parts = s.Split(' ');
            // The first pair is parsed before the loop, so a "z=" line always yields at least one
            // time zone. Example: "z=a b c d" gives pairs (a b) and (c d).
            TimeZones timeZones = new TimeZones(new TimeZone[] {
                TimeZone.Parse(string.Join(" ", StringAssistant.SubArray(parts, 0, 2)))
            });
            int totalParts = parts.Length;
            // Steps two tokens at a time. With an odd token count, the last SubArray call asks for
            // one more token than remains.
            for (int c = 2; c < totalParts; c += 2)
            {
                timeZones.AddTimeZone(TimeZone.Parse(string.Join(" ", StringAssistant.SubArray(parts, c, 2))));
            }
            return timeZones;
        }
    }
}
