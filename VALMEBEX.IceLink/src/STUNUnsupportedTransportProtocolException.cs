namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Unsupported transport protocol exception.
    /// </summary>
    public class STUNUnsupportedTransportProtocolException : STUNException
    {
        /// <summary>
        /// Create an unsupported transport protocol exception.
        /// </summary>
        public STUNUnsupportedTransportProtocolException()
            : this(null)
        {

        }

        /// <summary>
        /// Create an unsupported protocol exception with a specified message.
        /// </summary>
        public STUNUnsupportedTransportProtocolException(string message)
            : base(message)
        {
        }
    }
}
