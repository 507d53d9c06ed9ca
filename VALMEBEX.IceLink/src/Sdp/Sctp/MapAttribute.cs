using System;
using System.Linq;
using System.Text;

namespace VALMEBEX.IceLink.Sdp.Sctp
{
	/// <summary>
	/// Class representing a map attribute ("a=sctpmap:") in an SDP description.
	/// </summary>
	public class MapAttribute : Attribute
    {
		/// <summary>
		/// The port.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// The protocol.
		/// </summary>
		public string SctpProtocol { get; private set; }

		/// <summary>
		/// The number of streams.
		/// </summary>
		public int Streams { get; private set; }

		/// <summary>
		/// Used by FromAttributeValue so that parsing can set the private setters without the
		/// public constructor's arguments.
		/// </summary>
		private MapAttribute()
        {
            AttributeType = AttributeType.SctpMapAttribute;

			// declare multiplexing category
			MultiplexingCategory = AttributeCategory.Caution;
        }

		/// <summary>
		/// Creates a map attribute.
		/// </summary>
		/// <param name="port">The port.</param>
		/// <param name="protocol">The protocol.</param>
		/// <param name="streams">The number of streams.</param>
		public MapAttribute(int port, string protocol, int streams)
			: this()
		{
			Port = port;
			SctpProtocol = protocol;
			Streams = streams;
		}

		/// <summary>
		/// Creates a map attribute from a value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Map attribute.</returns>
		public static MapAttribute FromAttributeValue(string value)
        {
            // Needs at least port and protocol separated by spaces, otherwise parts[1] throws.
            string[] parts = value.Split(' ');

            int port = ParseAssistant.ParseIntegerValue(parts[0]);
            string protocol = parts[1];
            // When the stream count is left out, it defaults to 16. Output always writes the
            // count, so "5000 webrtc-datachannel" serializes back as "5000 webrtc-datachannel 16".
            int streams = 16;
            if (parts.Length > 2)
            {
                streams = ParseAssistant.ParseIntegerValue(parts[2]);
            }

            return new MapAttribute()
            {
                Port = port,
                SctpProtocol = protocol,
                Streams = streams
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
            builder.Append(" ");
            builder.Append(SctpProtocol);
            builder.Append(" ");
            builder.Append(Streams.ToString());
            return builder.ToString();
        }
    }
}
