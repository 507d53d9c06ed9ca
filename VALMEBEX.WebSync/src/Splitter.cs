/*
 * Splits a string on a multi-character delimiter by scanning once and tracking how many delimiter
 * characters have matched so far. Each match closes the current item, and the text after the last
 * match is always added as the final item.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync
{
  internal class Splitter
  {

    /// <summary>
    /// Splits a string based on a delimiter.
    /// </summary>
    /// <param name="str">The string to split.</param>
    /// <param name="delimiter">The delimiter on which the string will be split.</param>
    /// <returns>The split string.</returns>
    public static string[] Split(string str, string delimiter)
    {
      if (str == null)
      {
        throw new Exception("str cannot be null.");
      }
      if (delimiter == null)
      {
        throw new Exception("delimiter cannot be null.");
      }

      // An empty delimiter cannot match anything, so the whole string comes back as a single item.
      if (delimiter.Length == 0)
      {
        return new[] { str };
      }
      else
      {
        var previousIndex = 0;
        var location = 0;
        var items = new List<string>();

        for (var x = 0; x < str.Length; x++)
        {
          var strChar = str[x];
          var delChar = delimiter[location];
          if (strChar == delChar)
          {
            if (location == delimiter.Length - 1)
            {
              // The item ends where the delimiter began; for "ab--cd" with "--", the match
              // completes at x=3, giving Substring(0, 3-1-0) = "ab", and the next item starts at
              // 4.
              items.Add(str.Substring(previousIndex, x - location - previousIndex));
              previousIndex = x + 1;
              location = 0;
              continue;
            }
            else
            {
              location++;
            }
          }
          else
          {
            // On a mismatch, the scan steps back to the start of the partial match, and the loop
            // increment resumes one character later, so overlapping candidates are not skipped.
            x -= location;
            location = 0;
          }
        }

        // A trailing delimiter leaves an empty final item, so "a," split on "," yields "a" and "".
        items.Add(str.Substring(previousIndex));

        return items.ToArray();
      }
    }
  }
}
