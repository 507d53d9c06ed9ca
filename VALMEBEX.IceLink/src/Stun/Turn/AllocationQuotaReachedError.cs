using System;

using VALMEBEX.IceLink;

namespace VALMEBEX.IceLink.Stun.Turn
{
    /// <summary>
    /// Allocation quota reached error.
    /// </summary>
    public class AllocationQuotaReachedError : Error
    {
        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns></returns>
        public override string GetDescription()
        {
            // The description is the code plus the trimmed message, joined by a single space.
            var description = Code.ToString();
            if (Message == null)
            {
                // A missing message gets the default text written back into Message, so this is
                // not a pure read.
                Message = "Server responded with 486 Allocation Quota Reached.";
            }
            description += " " + Message.Trim();
            return description;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AllocationQuotaReachedError()
            : this(null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message"></param>
        public AllocationQuotaReachedError(string message)
            : base(ErrorCode.StunTurnAllocationQuotaReached, message)
        {
        }
    }
}
