using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The format parameters attribute (fmtp).
    /// </summary>
    public class FormatParametersAttribute : Attribute
    {
        /// <summary>
        /// The format that the format-specific parameters apply to.
        /// </summary>
        public int Format { get; set; }

        /// <summary>
        /// The parameters.
        /// </summary>
        public string FormatSpecificParameters { get; private set; }

        private FormatParametersAttribute()
            : base()
        {
            AttributeType = AttributeType.FormatParametersAttribute;
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="format">The format that the format-specific parameters apply to.</param>
        public FormatParametersAttribute(int format)
            : this(format, null)
        {
        }
        
        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="format">The format that the format-specific parameters apply to.</param>
        /// <param name="formatSpecificParameters">The parameters.</param>
        public FormatParametersAttribute(int format, string formatSpecificParameters)
            : this()
        {
            Format = format;
            FormatSpecificParameters = formatSpecificParameters;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static FormatParametersAttribute FromAttributeValue(string value)
        {
            int firstSpace = value.IndexOf(" ");
            // The value must contain a space; with none, IndexOf gives -1 and Substring throws.
            int format = ParseAssistant.ParseIntegerValue(value.Substring(0, firstSpace));
            // Everything after the first space is kept verbatim, e.g. "96 a=1;b" keeps "a=1;b".
            string formatSpecificParameters = value.Substring(firstSpace + 1);

            // The private constructor is used so the attribute type and multiplexing category are
            // still set.
            return new FormatParametersAttribute() {
                Format = format,
                FormatSpecificParameters = formatSpecificParameters
            };
        }

        protected override string GetAttributeValue()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Format.ToString());
            sb.Append(" ");
            sb.Append(FormatSpecificParameters);
            return sb.ToString();
        }

        /// <summary>
        /// Gets a format-specific parameter for the attribute.
        /// </summary>
        /// <param name="key">The parameter key.</param>
        /// <returns>The parameter value.</returns>
        public string GetFormatSpecificParameter(string key)
        {
            var map = DeserializeFormatSpecificParameters();
            // Throws if the key is missing; use TryGetFormatSpecificParameter when absence is
            // expected.
            return map[key];
        }

        /// <summary>
        /// Tries to get a format-specific parameter for the attribute.
        /// </summary>
        /// <param name="key">The parameter key.</param>
        /// <param name="value">The parameter value, if successful.</param>
        /// <returns>True if successful.</returns>
        public bool TryGetFormatSpecificParameter(string key, out string value)
        {
            var map = DeserializeFormatSpecificParameters();
            value = null;
            return map.TryGetValue(key, out value);
        }

        /// <summary>
        /// Sets a format-specific parameter to the attribute.
        /// </summary>
        /// <param name="key">The parameter key.</param>
        /// <param name="value">The parameter value.</param>
        public void SetFormatSpecificParameter(string key, string value)
        {
            // Each change rebuilds the map from the string and writes it back, so the text is
            // normalised: spaces around pairs are trimmed.
            var map = DeserializeFormatSpecificParameters();
            map[key] = value;
            SerializeFormatSpecificParameters(map);
        }

        /// <summary>
        /// Removes a format-specific parameter from the attribute.
        /// </summary>
        /// <param name="key">The parameter key.</param>
        /// <returns>True if the unset was successful.</returns>
        public bool UnsetFormatSpecificParameter(string key)
        {
            var map = DeserializeFormatSpecificParameters();
            if (map.Remove(key))
            {
                SerializeFormatSpecificParameters(map);
                return true;
            }
            return false;
        }

        public Dictionary<string, string> DeserializeFormatSpecificParameters()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (FormatSpecificParameters != null)
            {
                // Split on ";" then on the first "=", so "a=1; b" becomes a=1 and b with a null
                // value. A later duplicate key overwrites an earlier one.
                var pairs = FormatSpecificParameters.Split(';');

                foreach (var pair in pairs)
                {
                    var innerPair = pair.Trim();

                    int equalIndex = innerPair.IndexOf("=");
                    if (equalIndex == -1)
                    {
                        map[innerPair] = null;
                    }
                    else
                    {
                        map[innerPair.Substring(0, equalIndex)] = innerPair.Substring(equalIndex + 1);
                    }
                }
            }
            return map;
        }

        public void SerializeFormatSpecificParameters(Dictionary<string, string> map)
        {
            var pairs = new List<string>();

            foreach (string key in map.Keys)
            {
                // Null-valued keys are written as bare flags, keeping them apart from "key=" with
                // an empty value.
                if (map[key] == null)
                {
                    pairs.Add(key);
                }
                else
                {
                    pairs.Add(string.Join("=", new string[] { key, map[key] }));
                }
            }

            // Pair order follows the dictionary's enumeration, which may differ from the original
            // text.
            FormatSpecificParameters = string.Join(";", pairs.ToArray());
        }
    }
}
