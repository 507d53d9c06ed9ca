/*
 * Represents a TURN 405 error whose description, like the 403 error's, ends with a fixed sentence
 * about administrative or similar restrictions.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Mobility forbidden error.
    /// </summary>
    public class MobilityForbiddenError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            // Constructing with no message leaves Message null, so the first description call
            // stores the 405 default text.
            if (Message == null)
            {
                Message = "Server responded with 405 Mobility Forbidden.";
            }
            // The appended sentence is added on every call, whether the message was custom or
            // default.
            description += " " + Message.Trim() + " The request was valid but cannot be performed due to administrative or similar restrictions.";
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public MobilityForbiddenError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public MobilityForbiddenError(string message)
            : base(ErrorCode.StunTurnMobilityForbidden, message)
        {
        }
    }
}
