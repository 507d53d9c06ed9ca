namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a media stream identification semantic attribute.
    /// </summary>
    public class MediaStreamIdSemanticAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets or sets the media stream identifier list.
        /// </summary>
        public string MsIdList
        {
            get;
            set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="MediaStreamIdSemanticAttribute" />.
        /// </summary>
        /// <param name="semanticToken">The semantic token.</param>
        public MediaStreamIdSemanticAttribute(MediaStreamIdSemanticToken semanticToken)
            : this(semanticToken, "*")
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="MediaStreamIdSemanticAttribute" />.
        /// </summary>
        /// <param name="semanticToken">The semantic token.</param>
        /// <param name="msidList">The media stream identifier list.</param>
        public MediaStreamIdSemanticAttribute(MediaStreamIdSemanticToken semanticToken, string msidList)
        {
            // A null or empty list is allowed; GetAttributeValue then writes only the semantic
            // token.
            AttributeType = AttributeType.MediaStreamIdSemanticAttribute;
            SemanticToken = semanticToken;
            MsIdList = msidList;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Methods

        #region Enums

        #region SemanticToken

        /// <summary>
        /// Always returns "WMS", since Wms is the only token this code handles.
        /// </summary>
        private static string GetSemanticTokenString(MediaStreamIdSemanticToken semanticToken)
        {
            return "WMS";
        }

        /// <summary>
        /// Any input, null or unknown included, maps to Wms, so parsing never fails here.
        /// </summary>
        private static MediaStreamIdSemanticToken GetSemanticTokenFromString(string semanticToken)
        {
            if (semanticToken != null)
            {
                if (semanticToken == "WMS")
                {
                    return MediaStreamIdSemanticToken.Wms;
                }
            }

            return MediaStreamIdSemanticToken.Wms;
        }

        private MediaStreamIdSemanticToken SemanticToken
        {
            get;
            set;
        }

        #endregion

        #endregion

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // An empty list drops the trailing space, so the value is just "WMS" rather than "WMS
            // ".
            if (string.IsNullOrEmpty(MsIdList))
            {
                return GetSemanticTokenString(SemanticToken);
            }
            else
            {
                return GetSemanticTokenString(SemanticToken) + " " + MsIdList;
            }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="MediaStreamIdSemanticAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static MediaStreamIdSemanticAttribute FromAttributeValue(string value)
        {
            // Split never returns an empty array, so the check below only guards and cannot be
            // reached.
            string[] parts = value.Split(' ');
            if (parts.Length == 0)
            {
                return new MediaStreamIdSemanticAttribute(MediaStreamIdSemanticToken.Wms);
            }

            string semanticTokenString = parts[0];
            MediaStreamIdSemanticToken semanticToken = GetSemanticTokenFromString(semanticTokenString);
            if (parts.Length == 1)
            {
                return new MediaStreamIdSemanticAttribute(semanticToken, null);
            }

            // Everything after the first space is kept as one string. For example, "WMS a b" gives
            // the list "a b".
            return new MediaStreamIdSemanticAttribute(semanticToken, value.Substring(semanticTokenString.Length + 1));
        }

        #endregion
    }
}
