using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The keywords attribute (keywds).
    /// </summary>
    public class KeywordsAttribute : Attribute
    {
        /// <summary>
        /// The keywords.
        /// </summary>
        public string Keywords { get; private set; }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="keywords">The keywords.</param>
        public KeywordsAttribute(string keywords)
            : base()
        {
            AttributeType = AttributeType.KeywordsAttribute;
            if (keywords == null)
            {
                throw new Exception("keywords cannot be null.");
            }
            Keywords = keywords;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static KeywordsAttribute FromAttributeValue(string value)
        {
            // A null value throws from the constructor; empty text is kept.
            return new KeywordsAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return Keywords;
        }
    }
}
