using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// A source-level attribute ("a=ssrc:ssrc-id attribute[:value]").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc5576#section-4.1">RFC 5576 Section 4.1</a> for more information.
    /// Media attribute.
    /// </remarks>
    public class SDPSsrcAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates a source-level attribute.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="attributeName">The source attribute name (e.g. "cname").</param>
        /// <param name="attributeValue">The source attribute value, or null.</param>
        public SDPSsrcAttribute(long synchronizationSource, string attributeName, string attributeValue)
        {
            if (attributeName == null) { throw new Exception("attributeName cannot be null."); }

            SynchronizationSource = synchronizationSource;
            AttributeName = attributeName;
            AttributeValue = attributeValue;
        }

        /// <summary>
        /// Gets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get; private set; }

        /// <summary>
        /// Gets the source attribute name.
        /// </summary>
        public string AttributeName { get; private set; }

        /// <summary>
        /// Gets the source attribute value, or null.
        /// </summary>
        public string AttributeValue { get; private set; }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPSsrcAttribute FromValue(string value)
        {
            int spaceIndex = value.IndexOf(" ");
            long synchronizationSource = ParseAssistant.ParseLongValue(value.Substring(0, spaceIndex));
            string attribute = value.Substring(spaceIndex + 1);
            // Only the first colon separates name from value; "msid:a b" keeps "a b".
            int colonIndex = attribute.IndexOf(":");
            if (colonIndex == -1)
            {
                return new SDPSsrcAttribute(synchronizationSource, attribute, null);
            }
            return new SDPSsrcAttribute(synchronizationSource, attribute.Substring(0, colonIndex), attribute.Substring(colonIndex + 1));
        }

        internal override string GetValue()
        {
            string value = SynchronizationSource.ToString() + " " + AttributeName;
            if (AttributeValue != null)
            {
                value += ":" + AttributeValue;
            }
            return value;
        }
    }
}
