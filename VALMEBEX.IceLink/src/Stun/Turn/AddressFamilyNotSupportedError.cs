/*
 * Represents a TURN 440 error. Its description joins the string form of Code with the trimmed
 * message, and falls back to a fixed 440 text when Message is null.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Address family not supported error.
    /// </summary>
    public class AddressFamilyNotSupportedError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            // The message constructor already turns a null message into the same 440 text. The
            // null branch below therefore matters only if Message becomes null after construction.
            var description = Code.ToString();
            if (Message == null)
            {
                Message = "Server responded with 440 Address Family Not Supported.";
            }
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AddressFamilyNotSupportedError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public AddressFamilyNotSupportedError(string message)
            : base(ErrorCode.StunAddressFamilyNotSupported, message ?? "Server responded with 440 Address Family Not Supported.")
        {
        }
    }
}
