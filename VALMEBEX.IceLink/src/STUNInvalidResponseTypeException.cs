namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An invalid message type STUN exception.
    /// </summary>
    public class STUNInvalidResponseTypeException : STUNException
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public STUNInvalidResponseTypeException() 
            : this(null)
        {
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="message">The message.</param>
        public STUNInvalidResponseTypeException(string message) 
            : base(message) { }
    }
}
