/*
 * Represents a TURN 442 error whose description is the code's string form followed by the trimmed
 * message.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Unsupported transport protocol error.
    /// </summary>
    public class UnsupportedTransportProtocolError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            // Both constructors can leave Message null, so the fallback is set here on the first
            // description request and then persists.
            if (Message == null)
            {
                Message = "Server responded with 442 Unsupported Transport Protocol.";
            }
            // With a message of "udp only ", the result is the code text, a space, then "udp
            // only".
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public UnsupportedTransportProtocolError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public UnsupportedTransportProtocolError(string message)
            : base(ErrorCode.StunTurnUnsupportedTransportProtocol, message)
        {
        }
    }
}
