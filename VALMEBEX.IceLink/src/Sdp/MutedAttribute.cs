using System;

namespace VALMEBEX.IceLink.Sdp
{
    ///
    /// Describes whether the media section has been muted.
    ///
    public class MutedAttribute : Attribute
    {
        #region Members

        private readonly bool _Value;
        private const string _MutedValue = "true";
        private const string _UnMutedValue = "false";

        #endregion

        #region Constructors

        ///
        /// Constructs a muting attribute.
        ///
        /// Whether or not the media sectoin has been muted.
        public MutedAttribute(bool value)
        {
            _Value = value;
            AttributeType = AttributeType.MutedAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        protected override string GetAttributeValue()
        {
            return ValueToString();
        }

        internal static Attribute FromAttributeValue(string value)
        {
            // Only the exact lowercase text "true" means muted; "TRUE", "yes", an empty value or
            // no value at all all give false.
            return new MutedAttribute(value == _MutedValue);
        }

        private string ValueToString()
        {
            // Always writes "true" or "false", so a parsed value such as "TRUE" is written back as
            // "false".
            return _Value ? _MutedValue : _UnMutedValue;
        }
    }
}
