/*
 * Represents a TURN 508 error. GetDescription builds the code's string form, a space and the
 * trimmed message.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Insufficient capacity error.
    /// </summary>
    public class InsufficientCapacityError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            // When no message was passed, the default 508 text is written into Message itself, so
            // the first call to this method changes the object.
            if (Message == null)
            {
                Message = "Server responded with 508 Insufficient Capacity.";
            }
            // Trim strips leading and trailing whitespace, which only affects caller-supplied
            // text.
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public InsufficientCapacityError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public InsufficientCapacityError(string message)
            : base(ErrorCode.StunTurnInsufficientCapacity, message)
        {
        }
    }
}
