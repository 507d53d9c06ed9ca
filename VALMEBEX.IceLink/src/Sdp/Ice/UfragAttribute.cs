using System;

namespace VALMEBEX.IceLink.Sdp.Ice
{
    /// <summary>
    /// The ICE username fragment attribute ("ice-ufrag", RFC 8839), 4 to 256 characters.
    /// </summary>
    public class UfragAttribute : Attribute
    {
        /// <summary>
        /// The username fragment.
        /// </summary>
        public string Ufrag { get; private set; }

        /// <summary>
        /// Creates an ICE username fragment attribute.
        /// </summary>
        public UfragAttribute(string ufrag)
        {
            AttributeType = VALMEBEX.IceLink.Sdp.AttributeType.IceUfragAttribute;
            if (ufrag.Length < 4 || ufrag.Length > 256)
            {
                throw new Exception("ufrag must be at least 4 characters long up to 256 characters.");
            }
            Ufrag = ufrag;
            MultiplexingCategory = VALMEBEX.IceLink.Sdp.AttributeCategory.Transport;
        }

        /// <summary>
        /// Parses the value of an ICE username fragment attribute.
        /// </summary>
        public static UfragAttribute FromAttributeValue(string value)
        {
            return new UfragAttribute(value);
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        protected override string GetAttributeValue()
        {
            return Ufrag;
        }
    }
}
