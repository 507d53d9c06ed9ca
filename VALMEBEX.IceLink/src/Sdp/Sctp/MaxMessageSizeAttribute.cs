using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.Sdp.Sctp
{
	/// <summary>
	/// Class representing a maximum message size attribute ("a=max-message-size:") in an SDP description.
	/// </summary>
	public class MaxMessageSizeAttribute : Attribute
    {
		/// <summary>
		/// The maximum message size.
		/// </summary>
		public long MaxMessageSize { get; private set; }

		private MaxMessageSizeAttribute()
        {
			AttributeType = AttributeType.SctpMaxMessageSizeAttribute;

			// declare multiplexing category
			MultiplexingCategory = AttributeCategory.Caution;
        }

		/// <summary>
		/// Creates a maximum message size attribute.
		/// </summary>
		/// <param name="maxMessageSize">The maximum message size.</param>
		public MaxMessageSizeAttribute(long maxMessageSize)
			: this()
        {
			MaxMessageSize = maxMessageSize;
        }

		/// <summary>
		/// Creates a maximum message size attribute from a value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Maximum message size attribute.</returns>
		public static MaxMessageSizeAttribute FromAttributeValue(string value)
        {
            // The whole value must be a single long. Surrounding text is not stripped here.
            long maxMessageSize = ParseAssistant.ParseLongValue(value);

            return new MaxMessageSizeAttribute()
            {
                MaxMessageSize = maxMessageSize
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>Value.</returns>
        protected override string GetAttributeValue()
        {
            StringBuilder builder = new StringBuilder();
            // No unit or suffix is written, only the number.
            builder.Append(MaxMessageSize.ToString());
            return builder.ToString();
        }
    }
}
