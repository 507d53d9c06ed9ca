using System;

namespace VALMEBEX.IceLink.Sdp
{
    /// <summary>
    /// The conference type attribute (cattr).
    /// </summary>
    public class ConferenceTypeAttribute : Attribute
    {
        /// <summary>
        /// The type of conference being described.
        /// </summary>
        public string ConferenceType { get; private set; }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="conferenceType">The type of conference being described.</param>
        public ConferenceTypeAttribute(string conferenceType)
            : base()
        {
            // The attribute type is set before the null check, so a rejected value still fails
            // with the constructor's exception rather than leaving a partly built object in use.
            AttributeType = AttributeType.ConferenceTypeAttribute;
            if (conferenceType == null)
            {
                throw new Exception("conferenceType cannot be null.");
            }
            ConferenceType = conferenceType;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Constructs an attribute.
        /// </summary>
        /// <param name="value">A value string.</param>
        public static ConferenceTypeAttribute FromAttributeValue(string value)
        {
            // A null value throws from the constructor; an empty string is accepted and kept as
            // is.
            return new ConferenceTypeAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            // The stored string is written back unchanged, so parsing and writing round-trip the
            // value exactly.
            return ConferenceType;
        }
    }
}
