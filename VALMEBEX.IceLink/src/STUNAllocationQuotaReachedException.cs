namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Allocation quota reached exception.
    /// </summary>
    public class STUNAllocationQuotaReachedException : STUNException
    {
        /// <summary>
        /// Create an allocation quota reached exception.
        /// </summary>
        public STUNAllocationQuotaReachedException()
            : this(null)
        {

        }

        /// <summary>
        /// Create an allocation quota reached exception with a specified message.
        /// </summary>
        public STUNAllocationQuotaReachedException(string message)
            : base(message)
        {
        }
    }
}
