namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Passed to StartArgs.OnComplete.
    /// </summary>
    public class StartCompleteArgs : Dynamic
    {
        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public StartCompleteArgs()
        {
        }

        //
        // PROPERTIES
        //

        public SignalProvider SignalProvider { get; set; }
    }
}
