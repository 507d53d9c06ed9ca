using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents an SDP language attribute.
    /// </summary>
    public class SdpLanguageAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets the language tag.
        /// </summary>
        public string LanguageTag
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SdpLanguageAttribute" />.
        /// </summary>
        /// <param name="languageTag">The language tag.</param>
        public SdpLanguageAttribute(string languageTag)
        {
            AttributeType = AttributeType.SdpLanguageAttribute;
            // Null is rejected here, so a parsed attribute with no value fails rather than
            // producing an empty tag.
            if (languageTag == null)
            {
                throw new Exception("languageTag cannot be null.");
            }

            LanguageTag = languageTag;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="SdpLanguageAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static SdpLanguageAttribute FromAttributeValue(string value)
        {
            return new SdpLanguageAttribute(value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return LanguageTag;
        }

        #endregion
    }
}
