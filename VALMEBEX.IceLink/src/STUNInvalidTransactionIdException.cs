namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An invalid transaction ID exception.
    /// </summary>
    public class STUNInvalidTransactionIdException : STUNException
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public STUNInvalidTransactionIdException() 
            : this(null)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNInvalidTransactionIdException(string message)
            : base(message) { }
    }
}
