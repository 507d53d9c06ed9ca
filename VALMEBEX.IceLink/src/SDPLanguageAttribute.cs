using System;

namespace VALMEBEX.IceLink {
    /// <summary>
    /// A class that describes a language attribute.
    /// </summary>
    public class SDPLanguageAttribute : SDPAttribute {
        /// <summary>
        /// Constructs a language attribute instance.
        /// </summary>
        /// <param name="languageTag">
        /// The language tag.
        /// </param>
        public SDPLanguageAttribute(String languageTag) {
            // Null is rejected; the tag format is not validated.
            if (languageTag == null) {
                throw new Exception("languageTag cannot be null.");
            }

            LanguageTag = languageTag;
        }

        /// <summary>
        /// Gets the language tag.
        /// </summary>
        /// <value>
        /// The language tag.
        /// </value>
        public String LanguageTag
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an SDPLanguageAttribute from an SDP value.
        /// </summary>
        /// <param name="value">
        /// An SDP value.
        /// </param>
        /// <returns>
        /// An SDPLanguageAttribute instance.
        /// </returns>
	    public new static SDPLanguageAttribute FromValue(String value) {
            // Null input throws through the constructor check.
            return new SDPLanguageAttribute(value);
        }

        /// <summary>
        /// Internal method that returns a serialized value.
        /// </summary>
        /// <returns>
        /// The serialized value.
        /// </returns>
        internal override String GetValue() {
            return LanguageTag;
        }
	}
}
