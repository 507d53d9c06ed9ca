using System;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Passed to StopArgs.OnFailure with the error that stopped the stop.
    /// </summary>
    public class StopFailureArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StopFailureArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SignalProvider SignalProvider { get; set; }

        public Exception Exception { get; set; }
    }
}
