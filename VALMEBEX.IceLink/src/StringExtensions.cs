using System;
using System.Collections.Generic;
using System.Linq; using VALMEBEX;

namespace VALMEBEX.IceLink
{
    internal class StringExtensions
    {
        /// <summary>
        /// Splits and clean.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        public static string[] SplitAndClean(string s)
        {
            // Splitting on '\n' and trimming also removes the '\r' of CRLF endings.
            List<string> lines = new List<string>(s.Split('\n'));
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i] = lines[i].Trim();
                if (String.IsNullOrEmpty(lines[i]))
                {
                    // Empty lines don't exist as actual attributes in an SDP message. Remove to simplify Parse() methods.
                    lines.RemoveAt(i);
                    // Step back because RemoveAt shifts the next line into the current index.
                    i--;
                }
            }
            return lines.ToArray();
        }
    }
}
