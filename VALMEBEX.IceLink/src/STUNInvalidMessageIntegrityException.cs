namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An invalid message integrity STUN exception.
    /// </summary>
    public class STUNInvalidMessageIntegrityException : STUNException
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public STUNInvalidMessageIntegrityException()
            : this(null)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNInvalidMessageIntegrityException(string message) 
            : base(message) { }
    }
}
