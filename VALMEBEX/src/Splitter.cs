/*
 * Splits a string on a delimiter of any length by matching it one character at a time, and returns
 * the pieces found between occurrences.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX
{
    public class Splitter
    {
        public static string[] Split(string str, string delimiter)
        {
            if (str == null) {
                throw new Exception("str cannot be null.");
            }
            if (delimiter == null) {
                throw new Exception("delimiter cannot be null.");
            }
            // An empty delimiter returns the whole string as one piece; an empty input returns one
            // empty piece.
            if (delimiter.Length == 0) {
                return new string[] { str };
            }

            int strPos = 0;
            int delimiterPos = 0;
            char strChar, delimiterChar;
            List<string> sections = new List<string>();
            for (int i = 0; i < str.Length; i++) {
                strChar = str[i];
                delimiterChar = delimiter[delimiterPos];

                if (strChar == delimiterChar) {
                    if (delimiterPos == delimiter.Length - 1) {
                        // On the delimiter's last character the piece ends where the delimiter
                        // began: "a,b" with "," at i=1 takes Substring(0, 1-0-0) = "a" and moves
                        // strPos to 2.
                        sections.Add(str.Substring(strPos, (i - delimiterPos - strPos)));
                        strPos = i + 1;
                        delimiterPos = 0;
                    } else {
                        delimiterPos++;
                    }
                } else {
                    // Backs up to the character after the partial match's start, so a partial match
                    // followed by the real one is found: "a--b" with "-b" gives "a-" and "".
                    i -= delimiterPos;
                    delimiterPos = 0;
                }
            }

            // The text after the last delimiter is always added, so a trailing delimiter yields a
            // final empty piece.
            sections.Add(str.Substring(strPos));

            return sections.ToArray();
        }
    }
}
