using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Passed to StartArgs.OnFailure with the error that stopped the start.
    /// </summary>
    public class StartFailureArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StartFailureArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SignalProvider SignalProvider { get; set; }

        public Exception Exception { get; set; }
    }
}
