/*
 * Exception for a STUN connection timeout or failure; the parameterless constructor passes a null
 * message to the base.
 */
namespace VALMEBEX.IceLink
{
    public class STUNConnectionTimeoutOrFailureException : STUNException
    {
        public STUNConnectionTimeoutOrFailureException()
            : this(null)
        {
        }

        public STUNConnectionTimeoutOrFailureException(string message)
            : base(message)
        {
        }
    }
}
