using System.Linq; using VALMEBEX;

namespace VALMEBEX.IceLink
{
    internal class STUNExceptionRegistration
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNExceptionRegistration" /> class.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="creationDelegate">The creation delegate.</param>
        public STUNExceptionRegistration(int code, STUNExceptionCreationDelegate creationDelegate)
        {
            // Pairs a STUN error code with the delegate that builds the matching exception.
            Code = code;
            CreationDelegate = creationDelegate;
        }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        public int Code
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the creation delegate.
        /// </summary>
        /// <value>
        /// The creation delegate.
        /// </value>
        public STUNExceptionCreationDelegate CreationDelegate
        {
            // Both properties are publicly settable, so a registration's code or delegate can be
            // replaced after creation.
            get;
            set;
        }
    }
}
