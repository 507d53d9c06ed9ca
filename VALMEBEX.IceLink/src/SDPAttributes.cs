using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Provides information about the tool (name and version) that was used to generate SDP.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-6">RFC 4566 Section 6</a> for more information.
    /// Session/media attribute.
    /// Zero/one.</remarks>
    public class SDPToolAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates an attribute describing the tool used to create SDP.
        /// </summary>
        /// <param name="tool">The tool name and version.</param>
        public SDPToolAttribute(string tool)
        {
            // Null is rejected here, so FromValue also throws on null; an empty string is accepted
            // and serialises as an empty value.
            if (tool == null) { throw new Exception("tool cannot be null."); }

            Tool = tool;
        }

        /// <summary>
        /// Gets the tool name and version.
        /// </summary>
        /// <value>The tool name and version.</value>
        public string Tool
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPToolAttribute FromValue(string value)
        {
            // The raw value is passed through unchanged, so any trimming has to happen before this
            // call.
            return new SDPToolAttribute(value);
        }

        internal override string GetValue()
        {
            // The stored string is emitted as the attribute value exactly as given, with no
            // escaping or validation.
            return Tool;
        }
    }

    /// <summary>
    /// Provides keywords identifying a particular conference.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-6">RFC 4566 Section 6</a> for more information.
    /// Session/media attribute.
    /// Zero/one.</remarks>
    public class SDPKeywordsAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates an attribute containing keywords identifying a particular conference.
        /// </summary>
        /// <param name="keywords">The keywords.</param>
        public SDPKeywordsAttribute(string keywords)
        {
            // Null is rejected, but empty or whitespace-only keywords are kept as they are.
            if (keywords == null) { throw new Exception("keywords cannot be null."); }

            Keywords = keywords;
        }

        /// <summary>
        /// Gets keywords identifying a particular conference.
        /// </summary>
        /// <value>The keywords.</value>
        public string Keywords
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPKeywordsAttribute FromValue(string value)
        {
            return new SDPKeywordsAttribute(value);
        }

        /// <summary>
        /// The keywords are written back verbatim, so a parse followed by a write keeps the
        /// original text.
        /// </summary>
        internal override string GetValue()
        {
            return Keywords;
        }
    }

    /// <summary>
    /// Categorizes this conference for filtering purposes.
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc4566#section-6">RFC 4566 Section 6</a> for more information.
    /// Session/media attribute.
    /// Zero/one.</remarks>
    public class SDPCategoryAttribute : SDPAttribute
    {
        /// <summary>
        /// Creates an attribute categorizing this conference.
        /// </summary>
        /// <param name="category">The category.</param>
        public SDPCategoryAttribute(string category)
        {
            // Only null is rejected; the category text is otherwise not checked.
            if (category == null) { throw new Exception("category cannot be null."); }

            Category = category;
        }

        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <value>The category.</value>
        public string Category
        {
            get;
            private set;
        }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPCategoryAttribute FromValue(string value)
        {
            return new SDPCategoryAttribute(value);
        }

        /// <summary>
        /// The category string is returned unchanged as the attribute value.
        /// </summary>
        internal override string GetValue()
        {
            return Category;
        }
    }
}
