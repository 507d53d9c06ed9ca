using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Connection already exists error.
    /// </summary>
    public class ConnectionAlreadyExistsError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            // The description joins the code and the trimmed message with a space.
            var description = Code.ToString();
            if (Message == null)
            {
                // If no message was supplied, the default is stored into Message on the first
                // call.
                Message = "Server responded with 446 Connection Already Exists.";
            }
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectionAlreadyExistsError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public ConnectionAlreadyExistsError(string message)
            : base(ErrorCode.StunTurnConnectionAlreadyExists, message)
        {
        }
    }
}
