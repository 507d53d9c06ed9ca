/*
 * Represents a TURN 403 error whose description adds a fixed explanation about administrative
 * restrictions after the code and message.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Forbidden error.
    /// </summary>
    public class ForbiddenError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            // A null Message is replaced and kept, so repeated calls return the same text.
            if (Message == null)
            {
                Message = "Server responded with 403 Forbidden.";
            }
            // Trim removes surrounding whitespace. For example, a message of " Denied " yields the
            // code text, then "Denied The request was valid...".
            description += " " + Message.Trim() + " The request was valid but cannot be performed due to administrative or similar restrictions.";
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ForbiddenError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public ForbiddenError(string message)
            : base(ErrorCode.StunTurnForbidden, message)
        {
        }
    }
}
