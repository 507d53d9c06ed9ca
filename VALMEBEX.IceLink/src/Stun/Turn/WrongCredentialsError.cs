/*
 * Represents a TURN 441 error whose description joins the string form of Code with the trimmed
 * message or a 441 default.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Wrong credentials error.
    /// </summary>
    public class WrongCredentialsError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            // The default is assigned to Message rather than to a local, so when Message was null,
            // the stored message changes after the first call.
            if (Message == null)
            {
                Message = "Server responded with 441 Wrong Credentials.";
            }
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public WrongCredentialsError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public WrongCredentialsError(string message)
            : base(ErrorCode.StunTurnWrongCredentials, message)
        {
        }
    }
}
