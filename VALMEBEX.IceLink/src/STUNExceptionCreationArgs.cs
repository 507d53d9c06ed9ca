using System.Linq; using VALMEBEX;

namespace VALMEBEX.IceLink
{
    internal class STUNExceptionCreationArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="STUNExceptionCreationArgs" /> class.
        /// </summary>
        /// <param name="response">The response.</param>
        public STUNExceptionCreationArgs(STUNMessage response)
        {
            // Holds the response a registered delegate receives when building an exception.
            Response = response;
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <value>
        /// The response.
        /// </value>
        public STUNMessage Response
        {
            get;
            private set;
        }
    }
}
