namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Forbidden exception.
    /// </summary>
    public class STUNForbiddenException : STUNException
    {
        /// <summary>
        /// Create a forbidden exception.
        /// </summary>
        public STUNForbiddenException()
            : this(null)
        {

        }

        /// <summary>
        /// Create a forbidden exception with a specified message.
        /// </summary>
        public STUNForbiddenException(string message)
            : base(message)
        {
        }
    }
}
