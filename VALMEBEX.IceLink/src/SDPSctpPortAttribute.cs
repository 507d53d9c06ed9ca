/*
 * Holds the SCTP port carried in an SDP attribute value. FromValue parses the text with
 * ParseAssistant.ParseIntegerValue into an instance from the private constructor, and GetValue
 * writes the port back in decimal.
 */
using System.Text;

namespace VALMEBEX.IceLink
{
    public class SDPSctpPortAttribute : SDPAttribute
    {
        private SDPSctpPortAttribute()
        {
        }

        public SDPSctpPortAttribute(int port)
        {
            Port = port;
        }

        public int Port { get; private set; }

        public static SDPSctpPortAttribute FromValue(string value)
        {
            int port = ParseAssistant.ParseIntegerValue(value);
            return new SDPSctpPortAttribute()
            {
                Port = port
            };
        }

        internal override string GetValue()
        {
            StringBuilder value = new StringBuilder();
            value.Append(Port.ToString());
            return value.ToString();
        }
    }
}
