namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The "inactive" direction attribute (inactive).
    /// </summary>
    public class InactiveAttribute : DirectionAttribute
    {
        /// <summary>
        /// Constructs a direction attribute.
        /// </summary>
        public InactiveAttribute()
            : base()
        {
            AttributeType = AttributeType.DirectionAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Inactive.
        /// </summary>
        public override StreamDirection StreamDirection
        {
            get { return IceLink.StreamDirection.Inactive; }
        }

        /// <summary>
        /// Constructs a direction attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static InactiveAttribute FromAttributeValue(string value)
        {
            // The value string is ignored, since this attribute carries none.
            return new InactiveAttribute();
        }

        protected override string GetAttributeValue()
        {
            // Returning null means the attribute is written with no value, as the flag "inactive".
            return null;
        }
    }
}
