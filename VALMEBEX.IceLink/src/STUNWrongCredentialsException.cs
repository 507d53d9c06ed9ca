namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Wrong credentials exception.
    /// </summary>
    public class STUNWrongCredentialsException : STUNException
    {
        /// <summary>
        /// Create a wrong credentials exception.
        /// </summary>
        public STUNWrongCredentialsException()
            : this(null)
        {

        }

        /// <summary>
        /// Create a wrong credentials exception with a specified message.
        /// </summary>
        public STUNWrongCredentialsException(string message)
            : base(message)
        {
        }
    }
}
