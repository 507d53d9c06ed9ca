namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a media stream identification attribute.
    /// </summary>
    public class MediaStreamIdAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets or sets the identification tag.
        /// </summary>
        public string IdentificationTag
        {
            // The setter is private, so the tag is fixed once the constructor runs.
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="MediaStreamIdAttribute" />.
        /// </summary>
        /// <param name="id">The identification tag.</param>
        public MediaStreamIdAttribute(string id)
        {
            // Mid attributes fall in the Normal multiplexing category, like most attributes in
            // this namespace.
            AttributeType = AttributeType.MediaStreamIdAttribute;
            IdentificationTag = id;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // The tag is written out unchanged, so a null or empty tag gives an empty value.
            return IdentificationTag;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="MediaStreamIdAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static MediaStreamIdAttribute FromAttributeValue(string value)
        {
            // The whole value becomes the tag, with no splitting or trimming.
            return new MediaStreamIdAttribute(value);
        }

        #endregion
    }
}
