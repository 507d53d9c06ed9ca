using System;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Class representing a timing ("t=") value in an SDP description.
    /// </summary>
    public class Timing
    {
		/// <summary>
		/// The start time.
		/// </summary>
		public double StartTime { get; set; }

		/// <summary>
		/// The stop time.
		/// </summary>
		public double StopTime { get; set; }

		/// <summary>
		/// Creates a timing with valid defaults.
		/// </summary>
		public Timing()
		{
			StartTime = 0;
			StopTime = 0;
		}

		/// <summary>
		/// Creates a timing.
		/// </summary>
		/// <param name="startTime">The start time.</param>
		/// <param name="stopTime">The stop time.</param>
		public Timing(double startTime, double stopTime)
		{
			StartTime = startTime;
			StopTime = stopTime;
		}

		/// <summary>
		/// Returns the string representation of this timing object.
		/// </summary>
		/// <returns>String.</returns>
		public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("t=");
            // Zero is written as the literal "0", not through double formatting. Non-zero values
            // use the current culture's ToString.
            if (StartTime != 0)
            {
                builder.Append(StartTime.ToString());
            }
            else
            {
                builder.Append("0");
            }
            builder.Append(" ");
            if (StopTime != 0)
            {
                builder.Append(StopTime.ToString());
            }
            else
            {
                builder.Append("0");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Parses a timing ("t=") value from an SDP description.
        /// </summary>
		/// <param name="s">The line to parse.</param>
		/// <returns>Timing.</returns>
        public static Timing Parse(string s)
        {
            // Removes "t=". The line needs at least two space-separated fields, or parts[1]
            // throws.
            s = s.Substring(2);
            string[] parts = s.Split(' ');

            double startTime = 0;
            // A literal "0" skips numeric parsing. Any other text, including "00", goes through
            // ParseDoubleValue.
            if (parts[0] != "0")
            {
                startTime = ParseAssistant.ParseDoubleValue(parts[0]);
            }

            double stopTime = 0;
            if (parts[1] != "0")
            {
                stopTime = ParseAssistant.ParseDoubleValue(parts[1]);
            }

            return new Timing()
            {
                StartTime = startTime,
                StopTime = stopTime
            };
        }
    }
}
