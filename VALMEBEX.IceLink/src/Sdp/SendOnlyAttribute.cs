namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a send-only direction attribute.
    /// </summary>
    public class SendOnlyAttribute : DirectionAttribute
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SendOnlyAttribute" />.
        /// </summary>
        public SendOnlyAttribute()
        {
            // Shares the direction attribute type with the other direction classes, so only one
            // direction is kept.
            AttributeType = AttributeType.DirectionAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the StreamDirection associated with this instance.
        /// </summary>
        public override StreamDirection StreamDirection
        {
            get { return StreamDirection.SendOnly; }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="SendOnlyAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static SendOnlyAttribute FromAttributeValue(string value)
        {
            // The value text is ignored.
            return new SendOnlyAttribute();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // Null means the attribute is written as a flag, with no value.
            return null;
        }

        #endregion
    }
}
