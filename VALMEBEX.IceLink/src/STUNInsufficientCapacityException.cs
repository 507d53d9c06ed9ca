namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Insufficient capacity exception.
    /// </summary>
    public class STUNInsufficientCapacityException : STUNException
    {
        /// <summary>
        /// Create an insufficient capacity exception.
        /// </summary>
        public STUNInsufficientCapacityException()
            : this(null)
        {

        }

        /// <summary>
        /// Create an insufficient capacity exception with a specified message.
        /// </summary>
        public STUNInsufficientCapacityException(string message)
            : base(message)
        {
        }
    }
}
