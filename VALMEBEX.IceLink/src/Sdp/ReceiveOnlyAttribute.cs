namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a receive-only direction attribute.
    /// </summary>
    public class ReceiveOnlyAttribute : DirectionAttribute
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ReceiveOnlyAttribute" />.
        /// </summary>
        public ReceiveOnlyAttribute()
        {
            // All three direction attributes share one type, so the collection can hold only one
            // direction at a time.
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
            get { return StreamDirection.ReceiveOnly; }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="ReceiveOnlyAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static ReceiveOnlyAttribute FromAttributeValue(string value)
        {
            // The value is ignored, because the attribute name alone says the direction.
            return new ReceiveOnlyAttribute();
        }

        #endregion

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>The attribute value.</returns>
        protected override string GetAttributeValue()
        {
            // Null means the attribute is written as a flag, with no value.
            return null;
        }
    }
}
