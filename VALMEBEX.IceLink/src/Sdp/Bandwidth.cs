/*
 * Models a "b=" line as a bandwidth type string and a numeric value, writing it as "b=TYPE:VALUE"
 * and reading that form back with Parse.
 */
using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Describes bandwidth information at the session or media level.
    /// 
    public class Bandwidth
    {
        /// 
        /// The type of bandwidth information.
        /// 
        public string BandwidthType
        {
            get;
            private set;
        }

        /// 
        /// The amount of bandwidth.
        /// 
        public long Value
        {
            get;
            private set;
        }

        /// 
        /// Creates a bandwidth object.
        /// 
        public Bandwidth(string bandwidthType, long value)
        {
            BandwidthType = bandwidthType;
            Value = value;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("b=");
            builder.Append(BandwidthType);
            builder.Append(":");
            builder.Append(Value);

            return builder.ToString();
        }

        /// <summary>
        /// Expects the two-character prefix and splits on every colon, using only parts 0 and 1:
        /// "b=AS:512" gives type "AS" and value 512. Input with no colon throws
        /// IndexOutOfRangeException at parts[1], and further colon-separated parts are ignored.
        /// </summary>
        public static Bandwidth Parse(string s)
        {
            // skip "b="
            s = s.Substring(2);

            string[] parts = s.Split(':');
            string type = parts[0];
            long value = ParseAssistant.ParseLongValue(parts[1]);

            return new Bandwidth(
                type,
                value
            );
        }
    }
}
