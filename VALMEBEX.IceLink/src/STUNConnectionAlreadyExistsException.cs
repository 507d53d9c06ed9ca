/*
 * Exception for a STUN connection that already exists; the parameterless constructor passes a null
 * message to the base.
 */
namespace VALMEBEX.IceLink
{
    public class STUNConnectionAlreadyExistsException : STUNException
    {
        public STUNConnectionAlreadyExistsException()
            : this(null)
        {
        }

        public STUNConnectionAlreadyExistsException(string message)
            : base(message)
        {
        }
    }
}
