using System;
using System.Text;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An ICE candidate ("a=candidate:foundation component transport priority address port typ type
    /// [raddr address rport port]").
    /// </summary>
    /// <remarks>
    /// See <a href="https://tools.ietf.org/html/rfc5245#section-15.1">RFC 5245 Section 15.1</a> for more information.
    /// Media attribute.
    /// </remarks>
    public class SDPCandidateAttribute : SDPAttribute
    {
        private SDPCandidateAttribute() { }

        /// <summary>
        /// Creates a UDP candidate attribute.
        /// </summary>
        /// <param name="foundation">The foundation.</param>
        /// <param name="componentId">The component ID (1 for RTP, 2 for RTCP).</param>
        /// <param name="priority">The priority.</param>
        /// <param name="connectionAddress">The connection address.</param>
        /// <param name="port">The port.</param>
        /// <param name="candidateType">The candidate type (see SDPCandidateType).</param>
        /// <param name="relatedAddress">The related address, or null.</param>
        /// <param name="relatedPort">The related port.</param>
        public SDPCandidateAttribute(string foundation, int componentId, long priority, string connectionAddress, int port, string candidateType, string relatedAddress, int relatedPort)
        {
            if (foundation == null) { throw new Exception("foundation cannot be null."); }
            if (connectionAddress == null) { throw new Exception("connectionAddress cannot be null."); }
            if (candidateType == null) { throw new Exception("candidateType cannot be null."); }

            Foundation = foundation;
            ComponentId = componentId;
            Protocol = "udp";
            Priority = priority;
            ConnectionAddress = connectionAddress;
            Port = port;
            CandidateType = candidateType;
            RelatedAddress = relatedAddress;
            RelatedPort = relatedPort;
        }

        /// <summary>
        /// Gets the foundation.
        /// </summary>
        public string Foundation { get; private set; }

        /// <summary>
        /// Gets the component ID.
        /// </summary>
        public int ComponentId { get; private set; }

        /// <summary>
        /// Gets the transport protocol ("udp").
        /// </summary>
        public string Protocol { get; private set; }

        /// <summary>
        /// Gets the priority.
        /// </summary>
        public long Priority { get; private set; }

        /// <summary>
        /// Gets the connection address.
        /// </summary>
        public string ConnectionAddress { get; private set; }

        /// <summary>
        /// Gets the port.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Gets the candidate type (host, srflx, prflx or relay).
        /// </summary>
        public string CandidateType { get; private set; }

        /// <summary>
        /// Gets the related address, or null.
        /// </summary>
        public string RelatedAddress { get; private set; }

        /// <summary>
        /// Gets the related port.
        /// </summary>
        public int RelatedPort { get; private set; }

        /// <summary>
        /// Creates an attribute of this type from the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The attribute.</returns>
        public static SDPCandidateAttribute FromValue(string value)
        {
            string[] parts = value.Split(' ');
            if (parts.Length < 8 || parts[6] != "typ")
            {
                throw new Exception("Invalid candidate attribute value.");
            }

            SDPCandidateAttribute attribute = new SDPCandidateAttribute()
            {
                Foundation = parts[0],
                ComponentId = ParseAssistant.ParseIntegerValue(parts[1]),
                Protocol = parts[2],
                Priority = ParseAssistant.ParseLongValue(parts[3]),
                ConnectionAddress = parts[4],
                Port = ParseAssistant.ParseIntegerValue(parts[5]),
                CandidateType = parts[7]
            };
            // Extension pairs ("raddr", "rport", "generation" ...) follow; only the related
            // address and port are kept.
            for (int i = 8; i + 1 < parts.Length; i += 2)
            {
                if (parts[i] == "raddr")
                {
                    attribute.RelatedAddress = parts[i + 1];
                }
                else if (parts[i] == "rport")
                {
                    attribute.RelatedPort = ParseAssistant.ParseIntegerValue(parts[i + 1]);
                }
            }
            return attribute;
        }

        internal override string GetValue()
        {
            StringBuilder b = new StringBuilder();
            b.Append(Foundation); b.Append(" ");
            b.Append(ComponentId.ToString()); b.Append(" ");
            b.Append(Protocol); b.Append(" ");
            b.Append(Priority.ToString()); b.Append(" ");
            b.Append(ConnectionAddress); b.Append(" ");
            b.Append(Port.ToString()); b.Append(" typ ");
            b.Append(CandidateType);
            if (RelatedAddress != null)
            {
                b.Append(" raddr "); b.Append(RelatedAddress);
                b.Append(" rport "); b.Append(RelatedPort.ToString());
            }
            return b.ToString();
        }
    }
}
