namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// Represents a send-receive direction attribute.
    /// </summary>
    public class SendReceiveAttribute : DirectionAttribute
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="SendReceiveAttribute" />.
        /// </summary>
        public SendReceiveAttribute()
        {
            // Shares the direction attribute type, so only one direction is kept.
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
            get { return StreamDirection.SendReceive; }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Create an instance of <see cref="SendReceiveAttribute" /> from an attribute value.
        /// </summary>
        /// <param name="value">The attribute value.</param>
        public static SendReceiveAttribute FromAttributeValue(string value)
        {
            // The value text is ignored.
            return new SendReceiveAttribute();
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
