using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Connection timeout or failure error.
    /// </summary>
    public class ConnectionTimeoutOrFailureError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            // The result is the code, a space, then the trimmed message.
            var description = Code.ToString();
            if (Message == null)
            {
                // A null message is replaced with this default, and Message keeps it afterwards.
                Message = "Server responded with 447 Connection Timeout or Failure.";
            }
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectionTimeoutOrFailureError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public ConnectionTimeoutOrFailureError(string message)
            : base(ErrorCode.StunTurnConnectionTimeoutOrFailure, message)
        {
        }
    }
}
