using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The language attribute (lang)
    /// </summary>
    public class LanguageAttribute : Attribute
    {
        /// <summary>
        /// The language tag.
        /// </summary>
        public string LanguageTag { get; private set; }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="languageTag">The language tag.</param>
        public LanguageAttribute(string languageTag)
            : base()
        {
            AttributeType = AttributeType.LanguageAttribute;
            if (languageTag == null)
            {
                throw new Exception("languageTag cannot be null.");
            }
            LanguageTag = languageTag;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static LanguageAttribute FromAttributeValue(string value)
        {
            // A null value throws from the constructor; the tag is not checked for form.
            return new LanguageAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return LanguageTag;
        }
    }
}
