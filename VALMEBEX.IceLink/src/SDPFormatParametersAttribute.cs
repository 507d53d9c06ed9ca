using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Format-specific parameters ("a=fmtp:format parameters").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-6">RFC 4566 Section 6</a> for more information.
    /// Media attribute.
    /// </remarks>
    public class SDPFormatParametersAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates a format parameters attribute.
        /// </summary>
        /// <param name="format">The format (the RTP payload type for RTP media).</param>
        /// <param name="formatSpecificParameters">The format-specific parameters.</param>
        public SDPFormatParametersAttribute(string format, string formatSpecificParameters)
        {
            if (format == null) { throw new Exception("format cannot be null."); }
            if (formatSpecificParameters == null) { throw new Exception("formatSpecificParameters cannot be null."); }

            Format = format;
            FormatSpecificParameters = formatSpecificParameters;
        }

        /// <summary>
        /// Gets the format.
        /// </summary>
        public string Format { get; private set; }

        /// <summary>
        /// Gets the format-specific parameters.
        /// </summary>
        public string FormatSpecificParameters { get; private set; }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPFormatParametersAttribute FromValue(string value)
        {
            int spaceIndex = value.IndexOf(" ");
            if (spaceIndex == -1)
            {
                return new SDPFormatParametersAttribute(value, string.Empty);
            }
            return new SDPFormatParametersAttribute(value.Substring(0, spaceIndex), value.Substring(spaceIndex + 1));
        }

        internal override string GetValue()
        {
            return Format + " " + FormatSpecificParameters;
        }
    }
}
