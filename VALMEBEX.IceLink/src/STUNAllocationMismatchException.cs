namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Allocation mismatch exception.
    /// </summary>
    public class STUNAllocationMismatchException : STUNException
    {
        /// <summary>
        /// Create an allocation mismatch exception.
        /// </summary>
        public STUNAllocationMismatchException()
            : this(null)
        {

        }

        /// <summary>
        /// Create an allocation mismatch exception with a specified message.
        /// </summary>
        public STUNAllocationMismatchException(string message)
            : base(message)
        {
        }
    }
}
