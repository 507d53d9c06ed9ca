namespace VALMEBEX.IceLink.Sdp
{
    /// 
    /// Defines that the tagged media stream MUST be negotiated using bundle and MUST NOT be used when bundle is not negotiated for such media stream.
    /// 
    public class BundleOnlyAttribute : Attribute
    {
        public BundleOnlyAttribute()
        {
            AttributeType = AttributeType.BundleOnlyAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// The value is ignored, because this is a flag attribute with no value.
        /// </summary>
        public static BundleOnlyAttribute FromAttributeValue(string value)
        {
            return new BundleOnlyAttribute();
        }

        /// <summary>
        /// Returns null so that ToString writes a bare "a=bundle-only" with no colon.
        /// </summary>
        protected override string GetAttributeValue()
        {
            return null;
        }
    }
}
