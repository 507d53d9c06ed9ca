using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Represents an SDP sctpmap attribute.
    /// </summary>
    public class SDPSctpMapAttribute : SDPAttribute
    {
        private SDPSctpMapAttribute()
        {
        }

        /// <summary>
        /// Creates a new instance of the VALMEBEX.IceLink.SDPSctpMapAttribute class.
        /// </summary>
        /// <param name="port">The port.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="streams">The number of streams.</param>
        public SDPSctpMapAttribute(int port, string protocol, int streams)
        {
            Port = port;
            SctpProtocol = protocol;
            Streams = streams;
        }

        #region Properties

        /// <summary>
        /// Gets the port.
        /// </summary>
        public int Port
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the protocol.
        /// </summary>
        public string SctpProtocol
        {
            get;
            private set;
        }

        public int Streams
        {
            get;
            private set;
        }
        
        #endregion

        #region Parsing
        
        /// <summary>
        /// Parses the attribute value to initialize an VALMEBEX.IceLink.SDPSctpMapAttribute.
        /// </summary>
        /// <param name="value">A string containing a valid attribute value.</param>
        /// <returns>An SDP sctpmap attribute.</returns>
        public static SDPSctpMapAttribute FromValue(string value)
        {
            // The value has the form "port protocol [streams]"; fewer than two tokens throws an
            // IndexOutOfRangeException.
            string[] parts = value.Split(new char[] { ' ' });
            int port = ParseAssistant.ParseIntegerValue(parts[0]);
            string protocol = parts[1];
            // Streams defaults to 16 when the third token is missing.
            int streams = parts.Length > 2 ? ParseAssistant.ParseIntegerValue(parts[2]) : 16;
            return new SDPSctpMapAttribute()
            {
                Port = port,
                SctpProtocol = protocol,
                Streams = streams
            };
        }
        
        #endregion
        
        #region ToValue
        
        internal override string GetValue()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Port.ToString());
            builder.Append(" ");
            builder.Append(SctpProtocol);
            builder.Append(" ");
            // Streams is always written, so a parsed default of 16 is written out as "16".
            builder.Append(Streams.ToString());
            return builder.ToString();
        }
        
        #endregion
    }
}
