namespace VALMEBEX.IceLink
{
    /// <summary>
    /// An exception representing a "400 (Bad Request)" response.
    /// </summary>
    public class STUNBadRequestException : STUNException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNBadRequestException"/> class.
        /// </summary>
        public STUNBadRequestException() : this(null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="STUNBadRequestException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public STUNBadRequestException(string message) : base(message)
        { }
    }
}
