using System;
namespace VALMEBEX.IceLink.Stun
{
    /// <summary>
    /// Represents the error returned when a STUN server doesn't understand an attribute sent in a request.
    /// </summary>
    public class UnknownAttributeError : Error
    {
        /// <summary>
        /// The attributes the server didn't understand.
        /// </summary>
        public UnknownAttributesAttribute UnknownAttributes
        {
            get;
            private set;
        }
        /// <summary>
        /// Creates an unknown attribute error.
        /// </summary>
        /// <param name="unknownAttributes">The attributes the server didn't understand.</param>
        public UnknownAttributeError(UnknownAttributesAttribute unknownAttributes)
            : this(null, unknownAttributes)
        {
        }
        /// <summary>
        /// Creates an unknown attribute error.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="unknownAttributes">The attributes the server didn't understand.</param>
        public UnknownAttributeError(string message, UnknownAttributesAttribute unknownAttributes)
            : base(ErrorCode.StunUnknownAttribute, message)
        {
            UnknownAttributes = unknownAttributes;
        }
        /// <summary>
        /// Gets a description of the error.
        /// </summary>
        public override string GetDescription()
        {
            string description = Code.ToString();

            if (Message == null)
            {
                // The default is stored back on Message, so later reads of Message also return it,
                // not null.
                Message = "Server responded with 420 Unknown Attribute.";
            }

            // Message is never null here, so Trim cannot fail.
            description += " " + Message.Trim();
            
            // When no attribute was supplied, the description stops at the code and message.
            if (UnknownAttributes != null)
            {
                description += " . Unknow types:";

                // An empty type list gives " None." and the loop below adds nothing; types 10 and
                // 20 instead append " 10 20".
                if (UnknownAttributes.Types.Length == 0)
                {
                    description += " None.";
                }

                foreach (int type in UnknownAttributes.Types)
                {
                    description += " " + type;
                }
            }

            return description;
        }
    }
}
