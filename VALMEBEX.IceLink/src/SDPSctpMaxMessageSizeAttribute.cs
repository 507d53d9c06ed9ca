/*
 * Holds the SCTP maximum message size carried in an SDP attribute value. FromValue parses the text
 * with ParseAssistant.ParseLongValue and stores it in an instance made by the private constructor.
 * GetValue writes the number back in decimal.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
    public class SDPSctpMaxMessageSizeAttribute : SDPAttribute
    {
        private SDPSctpMaxMessageSizeAttribute()
        {
        }

        public SDPSctpMaxMessageSizeAttribute(long maxMessageSize)
        {
            MaxMessageSize = maxMessageSize;
        }

        public long MaxMessageSize { get; private set; }

        public static SDPSctpMaxMessageSizeAttribute FromValue(string value)
        {
            long maxMessageSize = ParseAssistant.ParseLongValue(value);
            return new SDPSctpMaxMessageSizeAttribute()
            {
                MaxMessageSize = maxMessageSize
            };
        }

        internal override string GetValue()
        {
            StringBuilder value = new StringBuilder();
            value.Append(MaxMessageSize.ToString());
            return value.ToString();
        }
    }
}
