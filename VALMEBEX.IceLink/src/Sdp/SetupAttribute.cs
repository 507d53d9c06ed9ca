namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a setup attribute.
    /// </summary>
    public class SetupAttribute : Attribute
    {
        #region Properties

        /// <summary>
        /// Gets the setup value.
        /// </summary>
        public string Setup
        {
            get;
            private set;
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SetupAttribute" />.
        /// </summary>
        /// <param name="setup">The setup value.</param>
        public SetupAttribute(string setup)
        {
            AttributeType = AttributeType.SetupAttribute;
            Setup = setup;
            // In the Transport category, setup applies to the shared transport when media is
            // bundled.
            MultiplexingCategory = AttributeCategory.Transport;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="SetupAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static SetupAttribute FromAttributeValue(string value)
        {
            // The value is used as it stands, without being checked against the Setup constants.
            return new SetupAttribute(value);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            return Setup;
        }

        #endregion    
    }
}
