/*
 * Splits text on newlines, trims each line, including any carriage return, and drops lines left
 * empty.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink.Sdp
{
    internal class Utility
    {
		public static string[] SplitAndClean(string s)
		{
			var lines = new List<string>(s.Split('\n'));
			for (int c = 0; c < lines.Count; c++)
			{
				lines[c] = lines[c].Trim();
				if (string.IsNullOrEmpty(lines[c]))
				{
					lines.RemoveAt(c);
					// Stepping back re-examines the element that shifted into this index.
					c--;
				}
			}

			return lines.ToArray();
		}
    }
}
