namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents an orientation attribute.
    /// </summary>
    public class OrientationAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets the orientation.
        /// </summary>
        public string Orientation
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="OrientationAttribute" />.
        /// </summary>
        /// <param name="orientation">The orientation.</param>
        public OrientationAttribute(string orientation)
        {
            // Any string is accepted, including values other than the Orientation constants.
            AttributeType = AttributeType.OrientationAttribute;
            Orientation = orientation;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="OrientationAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static OrientationAttribute FromAttributeValue(string value)
        {
            // The value is used as it stands, without being checked against the known
            // orientations.
            return new OrientationAttribute(value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // A null orientation gives an empty value when written.
            return Orientation;
        }

        #endregion    
    }
}
