/*
 * Represents a TURN 437 error. Its description is the string form of Code, a space, then the
 * trimmed message, with a fixed 437 text used when none was given.
 */
using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Allocation mismatch error.
    /// </summary>
    public class AllocationMismatchError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            var description = Code.ToString();
            // A null message is filled in here and stored back into Message, so later reads see
            // the default text too.
            if (Message == null)
            {
                Message = "Server responded with 437 Allocation Mismatch.";
            }
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AllocationMismatchError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public AllocationMismatchError(string message)
            : base(ErrorCode.StunTurnAllocationMismatch, message)
        {
        }
    }
}
