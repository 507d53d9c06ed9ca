namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Passed to StartArgs.OnSuccess.
    /// </summary>
    public class StartSuccessArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StartSuccessArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SignalProvider SignalProvider { get; set; }
    }
}
