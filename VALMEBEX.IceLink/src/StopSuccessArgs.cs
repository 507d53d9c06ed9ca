namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Passed to StopArgs.OnSuccess.
    /// </summary>
    public class StopSuccessArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StopSuccessArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SignalProvider SignalProvider { get; set; }
    }
}
