using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.Sdp.Sctp
{
	/// <summary>
	/// Class representing a port attribute ("a=sctp-port:") in an SDP description.
	/// </summary>
	public class PortAttribute : Attribute
    {
		/// <summary>
		/// The port.
		/// </summary>
		public int Port { get; private set; }

		private PortAttribute()
        {
            AttributeType = AttributeType.SctpPortAttribute;

			// declare multiplexing category
			MultiplexingCategory = AttributeCategory.Caution;
        }

		/// <summary>
		/// Creates a port attribute.
		/// </summary>
		/// <param name="port">The port.</param>
		public PortAttribute(int port)
			: this()
        {
			Port = port;
        }

		/// <summary>
		/// Creates a port attribute from a value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Port attribute.</returns>
		public static PortAttribute FromAttributeValue(string value)
        {
            // The whole value is parsed as the port. Validity of the port range is not checked.
            int port = ParseAssistant.ParseIntegerValue(value);
			
            return new PortAttribute()
            {
                Port = port
            };
        }

        /// <summary>
        /// Gets the attribute value.
        /// </summary>
        /// <returns>Value.</returns>
        protected override string GetAttributeValue()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Port.ToString());
            return builder.ToString();
        }
    }
}
